/*
 * Permission data contracts. LoginPermission turns a numeric role type into its Check enum name,
 * and takes its sub id from the role when converting one, passed in or -1 otherwise.
 * PermissionInfo pairs a permission name with whether it takes a sub id.
 */
using System.Runtime.Serialization;

namespace ServiceCore {
    using Auth.Store;
    using Core;
    [DataContract]
    public class LoginPermission {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public int SubId { get; set; }

        /// <summary>
        /// Lets auth_LoginRoles values be used wherever a LoginPermission is expected.
        /// </summary>
        public static implicit operator LoginPermission(auth_LoginRoles role) {
            return new LoginPermission() {
                Name = ((Check)role.RoleTypeID).ToString(),
                SubId = role.RoleSubID
            };
        }

        public LoginPermission() { }
        /// <summary>
        /// With no sub id given, SubId is -1.
        /// </summary>
        public LoginPermission(int check) {
            Name = ((Check)check).ToString();
            SubId = -1;
        }
        public LoginPermission(int check, int Sub) {
            Name = ((Check)check).ToString();
            SubId = Sub;
        }
    }
    [DataContract]
    public class PermissionInfo {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public bool HasSubId { get; set; }

    }
}
