/*
 * Data contracts for the reader-management calls and for reporting reader state. Readers are
 * addressed by block id, and settings travel as separate keys and values lists.
 */
using System.Runtime.Serialization;

namespace ServiceCore {
    [DataContract]
    public class RespReaderState {
        [DataMember]
        public int BlockId;
        [DataMember]
        public string Name;
        [DataMember]
        public bool Alive;
    }
    [DataContract]
    public class wrap_AddReader {
        [DataMember]
        public int BlockId;
        [DataMember]
        public System.Collections.Generic.List<string> keys;
        [DataMember]
        public System.Collections.Generic.List<string> values;
    }
    [DataContract]
    public class wrap_UpdateReaderConfig {
        [DataMember]
        public int BlockId;
        [DataMember]
        public System.Collections.Generic.List<string> keys;
        [DataMember]
        public System.Collections.Generic.List<string> values;
    }



    [DataContract]
    public class wrap_ReaderExecProc {
        [DataMember]
        public int BlockId;
        [DataMember]
        public string procname;
        [DataMember]
        public System.Collections.Generic.List<string> keys;
        [DataMember]
        public System.Collections.Generic.List<string> values;
    }
}
