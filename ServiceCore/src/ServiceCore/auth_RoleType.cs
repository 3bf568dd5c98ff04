/*
 * Role type row whose ID mirrors a Check value; HasSubtype is written as 1 or -1, and only -1 is
 * read as a plain role.
 */
namespace ServiceCore
{
    using System.Collections.Generic;
    
    public class auth_RoleType
    {
        public auth_RoleType()
        {
            this.auth_LoginRoles = new HashSet<auth_LoginRoles>();
        }
    
        public int ID { get; set; }
        public string Name { get; set; }
        public int HasSubtype { get; set; }
    
        public virtual ICollection<auth_LoginRoles> auth_LoginRoles { get; set; }
    }
}
