/*
 * Data contract carrying a login name and password.
 */
using System.Runtime.Serialization;

namespace ServiceCore {
    [DataContract]
    public class wrap_Login {
        [DataMember]
        public string Login;
        [DataMember]
        public string Pass;
    }
}
