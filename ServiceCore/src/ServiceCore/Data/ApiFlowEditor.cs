/*
 * Data-contract types for the two ends of a link: each holds a block number and a port number,
 * serialized under the member names "out" and "in".
 */
using System.Runtime.Serialization;

namespace ServiceCore.Data
{
    [DataContract]
    public class FlowLinkFrom
    {
        [DataMember]
        public int block { get; set; }
        [DataMember(Name = "out")]
        public int outport { get; set; }
    }

    [DataContract]
    public class FlowLinkTo
    {
        [DataMember]
        public int block { get; set; }
        [DataMember(Name = "in")]
        public int inport { get; set; }
    }
}
