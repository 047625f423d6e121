using System.Collections.Generic;
using System.Linq;
using ObnoRex.ContainerPacking.Entities;

namespace ObnoRex.ContainerPacking.Algorithms
{
    /// <summary>
    /// Packs boxes into one container by corner-point first fit (not the original EB-AFIT layer
    /// search). The container spans X = Length, Y = Height and Z = Width. Items are placed in the
    /// order given, each at the lowest free corner point (by Y, then Z, then X) where one of its
    /// orientations lies inside the container and overlaps no placed item. Orientations keeping
    /// Dim3 along Y are tried first, so PackDimX differs from Dim1 only when the item was turned.
    /// </summary>
    public class EB_AFIT : IPackingAlgorithm
    {
        public AlgorithmPackingResult Run(Container container, List<Item> items)
        {
            AlgorithmPackingResult result = new AlgorithmPackingResult();
            result.AlgorithmName = "EB-AFIT";

            decimal[] size = { container.Length, container.Height, container.Width };
            List<decimal[]> points = new List<decimal[]> { new decimal[] { 0, 0, 0 } };
            List<Item> placed = new List<Item>();

            foreach (Item item in items)
            {
                // An item with Quantity n is packed as n copies sharing its ID.
                for (int n = 0; n < item.Quantity; n++)
                {
                    Item copy = n == 0 ? item : new Item(item.ID, item.Dim1, item.Dim2, item.Dim3, 1);
                    decimal[] fit = null;
                    decimal[] at = null;

                    foreach (decimal[] p in points.OrderBy(q => q[1]).ThenBy(q => q[2]).ThenBy(q => q[0]))
                    {
                        fit = Orientations(copy).FirstOrDefault(d => Fits(p, d, size, placed));
                        if (fit != null)
                        {
                            at = p;
                            break;
                        }
                    }

                    if (fit == null)
                    {
                        result.UnpackedItems.Add(copy);
                        continue;
                    }

                    copy.CoordX = at[0];
                    copy.CoordY = at[1];
                    copy.CoordZ = at[2];
                    copy.PackDimX = fit[0];
                    copy.PackDimY = fit[1];
                    copy.PackDimZ = fit[2];
                    placed.Add(copy);
                    result.PackedItems.Add(copy);

                    // The used point is replaced by the three corners the new box opens up.
                    points.Remove(at);
                    points.Add(new decimal[] { at[0] + fit[0], at[1], at[2] });
                    points.Add(new decimal[] { at[0], at[1] + fit[1], at[2] });
                    points.Add(new decimal[] { at[0], at[1], at[2] + fit[2] });
                }
            }

            return result;
        }

        /// <summary>
        /// The item's sizes along X, Y and Z for each of its six orientations, Dim3 along Y first.
        /// </summary>
        static IEnumerable<decimal[]> Orientations(Item item)
        {
            yield return new[] { item.Dim1, item.Dim3, item.Dim2 };
            yield return new[] { item.Dim2, item.Dim3, item.Dim1 };
            yield return new[] { item.Dim1, item.Dim2, item.Dim3 };
            yield return new[] { item.Dim2, item.Dim1, item.Dim3 };
            yield return new[] { item.Dim3, item.Dim1, item.Dim2 };
            yield return new[] { item.Dim3, item.Dim2, item.Dim1 };
        }

        /// <summary>
        /// True when a box of sizes d at p stays inside the container and only touches placed
        /// items.
        /// </summary>
        static bool Fits(decimal[] p, decimal[] d, decimal[] size, List<Item> placed)
        {
            for (int a = 0; a < 3; a++)
            {
                if (p[a] + d[a] > size[a])
                    return false;
            }

            foreach (Item o in placed)
            {
                if (p[0] < o.CoordX + o.PackDimX && o.CoordX < p[0] + d[0] &&
                    p[1] < o.CoordY + o.PackDimY && o.CoordY < p[1] + d[1] &&
                    p[2] < o.CoordZ + o.PackDimZ && o.CoordZ < p[2] + d[2])
                    return false;
            }

            return true;
        }
    }
}
