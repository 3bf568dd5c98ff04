/*
 * Data contracts for the block-management calls. Each carries a block id, and some carry a
 * procedure name; settings arrive as two separate string lists, keys and values, rather than as
 * one dictionary.
 */
using System.Runtime.Serialization;

namespace ServiceCore {
    [DataContract]
    public class wrap_AddFlowBlock {
        /// <summary>
        /// Identifies the flow block to create.
        /// </summary>
        [DataMember]
        public int BlockId;
        [DataMember]
        public System.Collections.Generic.List<string> keys;
        [DataMember]
        public System.Collections.Generic.List<string> values;
    }
    [DataContract]
    public class wrap_UpdateFlowBlockConfig {
        [DataMember]
        public int BlockId;
        [DataMember]
        public System.Collections.Generic.List<string> keys;
        [DataMember]
        public System.Collections.Generic.List<string> values;
    }
    /// <summary>
    /// Names a procedure to run on one block, with its arguments in the keys and values lists.
    /// </summary>
    [DataContract]
    public class wrap_BlockExecProc {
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
