/*
 * Serializable result for one container, holding its ID and one AlgorithmPackingResult per
 * algorithm run. The constructor creates the list empty, so it is never null on a new instance.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ObnoRex.ContainerPacking.Entities
{
    [DataContract]
    public class ContainerPackingResult
    {
        public ContainerPackingResult()
        {
            AlgorithmPackingResults = new List<AlgorithmPackingResult>();
        }

        [DataMember]
        public int ContainerID { get; set; }
        [DataMember]
        public List<AlgorithmPackingResult> AlgorithmPackingResults { get; set; }
    }
}
