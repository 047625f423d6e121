/*
 * Holds a box container's ID and dimensions. Volume is computed once in the constructor as length
 * × width × height and stored, so changing a dimension later leaves Volume unchanged.
 */
namespace ObnoRex.ContainerPacking.Entities
{
    public class Container
    {
        private decimal volume = 0;

        public Container(int id, decimal length, decimal width, decimal height)
        {
            this.ID = id;
            this.Length = length;
            this.Width = width;
            this.Height = height;
            this.Volume = length * width * height;
        }

        public int ID { get; set; }
        public decimal Length { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public decimal Volume { get { return this.volume; } set { this.volume = value; } }
    }
}
