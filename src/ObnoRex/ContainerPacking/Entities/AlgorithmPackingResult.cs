/*
 * Holds the outcome of one packing run: the algorithm's name, the items that were placed and those
 * that were not, the time taken and two volume percentages. DataContract with DataMember marks
 * every property for serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ObnoRex.ContainerPacking.Entities
{
    [DataContract]
    public class AlgorithmPackingResult
    {
        public AlgorithmPackingResult()
        {
            // EB_AFIT.Run adds to both lists without creating them, so they must already exist
            // when a run starts.
            PackedItems = new List<Item>();
            UnpackedItems = new List<Item>();
        }

        [DataMember]
        public string AlgorithmName { get; set; }
        [DataMember]
        public List<Item> PackedItems { get; set; }
        [DataMember]
        public long PackTimeInMilliseconds { get; set; }
        [DataMember]
        public decimal PercentContainerVolumePacked { get; set; }
        [DataMember]
        public decimal PercentItemVolumePacked { get; set; }
        [DataMember]
        public List<Item> UnpackedItems { get; set; }
    }
}
