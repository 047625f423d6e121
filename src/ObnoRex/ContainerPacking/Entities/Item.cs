/*
 * Describes one box to pack: an ID, three sizes and a quantity. After packing it also holds the
 * box's corner position and the sizes it occupies along X, Y and Z. Every property is marked for
 * DataContract serialization.
 */
using System.Runtime.Serialization;

namespace ObnoRex.ContainerPacking.Entities
{
    [DataContract]
    public class Item
    {
        public Item(int id, decimal dim1, decimal dim2, decimal dim3, int quantity)
        {
            ID = id;
            Dim1 = dim1;
            Dim2 = dim2;
            Dim3 = dim3;
            // Volume is computed once, from the sizes passed in. For example, sizes 2, 3 and 4
            // give 24. Setting Dim1, Dim2 or Dim3 afterwards does not change it.
            Volume = dim1 * dim2 * dim3;
            Quantity = quantity;
        }

        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public decimal Dim1 { get; set; }
        [DataMember]
        public decimal Dim2 { get; set; }
        [DataMember]
        public decimal Dim3 { get; set; }
        [DataMember]
        public decimal CoordX { get; set; }
        [DataMember]
        public decimal CoordY { get; set; }
        [DataMember]
        public decimal CoordZ { get; set; }
        [DataMember]
        public int Quantity { get; set; }
        /// <summary>
        /// EB_AFIT writes the chosen orientation here, so PackDimX to PackDimZ can hold Dim1 to
        /// Dim3 in a different order.
        /// </summary>
        [DataMember]
        public decimal PackDimX { get; set; }
        [DataMember]
        public decimal PackDimY { get; set; }
        [DataMember]
        public decimal PackDimZ { get; set; }
        [DataMember]
        public decimal Volume { get; set; }
    }
}
