/*
 * JSON fault body with one Message text field, used by ErrorHandlerToJson.
 */
using System.Runtime.Serialization;
namespace ServiceCore.Core {
    [DataContract]
    public class MyFaultException {
        public MyFaultException(string Text) {
            Message = Text;
        }
        [DataMember]
        public string Message { get; set; }
    }
}
