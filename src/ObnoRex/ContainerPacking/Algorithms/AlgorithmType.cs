using System.Runtime.Serialization;

namespace ObnoRex.ContainerPacking.Algorithms
{
    [DataContract]
    public enum AlgorithmType
    {
        /// <summary>
        /// Explicit value and DataMember keep serialized data stable if members are added.
        /// </summary>
        [DataMember]
        EB_AFIT = 1,
    }
}
