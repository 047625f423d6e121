using System.Runtime.Serialization;

namespace ObnoRex.ContainerPacking.Algorithms
{
    [DataContract]
    public enum AlgorithmType
    {
        /// <summary>
        /// Explicit value and EnumMember keep serialized data stable if members are added.
        /// </summary>
        [EnumMember]
        EB_AFIT = 1,
    }
}
