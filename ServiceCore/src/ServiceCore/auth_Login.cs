/*
 * Login entity: DB hashes PassSalt plus the password and compares the result with PassMD5, and
 * refuses the login once Expired is reached.
 */
namespace ServiceCore
{
    using System;
    using System.Collections.Generic;
    
    public class auth_Login
    {
        public auth_Login()
        {
            this.auth_LoginRoles = new HashSet<auth_LoginRoles>();
        }
    
        public int ID { get; set; }
        public System.DateTime DateCreated { get; set; }
        public string Login { get; set; }
        public string PassMD5 { get; set; }
        public string PassSalt { get; set; }
        public System.DateTime Expired { get; set; }
        public byte[] Stamp { get; set; }
    
        public virtual ICollection<auth_LoginRoles> auth_LoginRoles { get; set; }
    }
}
