/*
 * Links one login to one role type; a RoleSubID of -1 is skipped when DB loads sub roles.
 */
namespace ServiceCore
{
    using System;
    
    public class auth_LoginRoles
    {
        public int ID { get; set; }
        public System.DateTime DateCreated { get; set; }
        public int LoginID { get; set; }
        public int RoleTypeID { get; set; }
        public int RoleSubID { get; set; }
    
        public virtual auth_RoleType auth_RoleType { get; set; }
        public virtual auth_Login auth_Login { get; set; }
    }
}
