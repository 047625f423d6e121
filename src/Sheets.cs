/*
 * Holds a list of 3D positions plus shared x and y sizes.
 */
using System.Collections.Generic;

using Rhino.Geometry;

namespace AlvoZo
{
    public struct Sheets
    {
        public List<Point3d> positions;
        public double xSize, ySize;
    }
}
