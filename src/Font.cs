using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace AlvoZo
{
    internal class FontData
    {
        public string font { get; set; }
        public List<FontCharacter> characters { get; set; }

        public FontCharacter GetFontCharacter(string character)
        {
            // Single throws when the character is missing or appears more than once, for example
            // under several types.
            return characters.Single(f => f.character == character);
        }
        public FontCharacter GetFontCharacter(string type, string character)
        {
            return characters.Single(f => f.character == character && f.type == type);
        }
    }

    internal class FontCharacter
    {
        public string type { get; set; }
        public string character { get; set; }
        public List<List<List<double>>> coords { get; set; }

        /// <summary>
        /// Converts nested coordinate lists into point lists, one per stroke. Each entry must have
        /// at least three values, x, y and z, or the indexing throws.
        /// </summary>
        public List<List<Point3d>> GetCoords()
        {
            var result = new List<List<Point3d>>();
            for (int i = 0; i < coords.Count; i++)
            {
                var numbers = new List<Point3d>();
                var vs = coords[i];
                for (int j = 0; j < vs.Count; j++)
                {
                    var v = vs[j];
                    var number = new Point3d(v[0], v[1], v[2]);
                    numbers.Add(number);
                }
                result.Add(numbers);
            }
            return result;
        }
    }
}
