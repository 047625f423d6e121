/*
 * Describes a font as named characters, each with a type and strokes stored as nested number
 * lists, and turns a character's strokes into lists of Rhino points.
 */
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
            // Single throws when no character or more than one character matches, so each
            // character string must appear exactly once.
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

        public List<List<Point3d>> GetCoords()
        {
            var result = new List<List<Point3d>>();
            for (int i = 0; i < coords.Count; i++)
            {
                var points = new List<Point3d>();
                var stroke = coords[i];
                for (int j = 0; j < stroke.Count; j++)
                {
                    var xyz = stroke[j];
                    // Each point takes the first three numbers of its entry; an entry with fewer
                    // than three throws, and any extra numbers are ignored.
                    points.Add(new Point3d(xyz[0], xyz[1], xyz[2]));
                }
                result.Add(points);
            }
            return result;
        }
    }
}
