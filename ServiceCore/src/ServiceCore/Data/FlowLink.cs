/*
 * Represents a serializable link from one block's output port to another block's input port,
 * compared by value on those four integers.
 */
using System.Runtime.Serialization;

namespace ServiceCore.Data {
  [DataContract]
  public class FlowLink : System.IEquatable<FlowLink> {
    [DataMember]
    public FlowLinkFrom from;
    [DataMember]
    public FlowLinkTo to;
    public FlowLink(int fromblock, int fromout, int toblock, int toin) {
      from = new FlowLinkFrom() {
        block = fromblock, outport = fromout
      };
      to = new FlowLinkTo() {
        block = toblock, inport = toin
      };
    }
    public override bool Equals(object obj) {
      // Non-FlowLink arguments become null through as, so they compare unequal.
      return this.Equals(obj as FlowLink);
    }
    public bool Equals(FlowLink other) {
      return other != null && other.from.block == from.block && other.to.block == to.block && other.from.outport == from.outport && other.to.inport == to.inport;
    }
    public override int GetHashCode() {
      // Each multiply-by-271 and XOR step mixes in one field in order, so swapping the two
      // endpoints usually changes the hash.
      return (((from.block * 271 ^ from.outport) * 271 ^ to.block) * 271 ^ to.inport);
    }
  }
}
