using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Beltelor.Slicer.Waffle
{
    /// <summary>
    /// A small single-stroke font for rib labels (engraved or drawn with one pass of the tool).
    /// Glyphs sit on a 4 × 6 grid; each stroke is a run of grid points "xy", strokes separated by '|'.
    /// </summary>
    internal static class StrokeFont
    {
        /// <summary>
        /// Only digits and R, X, Y, Z have glyphs. Other characters draw nothing but still take a
        /// character advance in Width and in Strokes.
        /// </summary>
        static readonly Dictionary<char, string> Glyphs = new Dictionary<char, string>
        {
            ['0'] = "00 40 46 06 00|00 46",
            ['1'] = "15 26 20|10 30",
            ['2'] = "05 16 36 45 44 00 40",
            ['3'] = "06 46 23 33 42 41 30 10 01",
            ['4'] = "30 36 02 42",
            ['5'] = "46 06 04 34 43 41 30 00",
            ['6'] = "36 26 04 01 10 30 41 42 33 03",
            ['7'] = "06 46 10",
            ['8'] = "13 04 05 16 36 45 44 33 13 02 01 10 30 41 42 33",
            ['9'] = "10 20 42 45 36 16 05 04 13 43",
            ['R'] = "00 06 36 45 44 33 03|23 40",
            ['X'] = "00 46|06 40",
            ['Y'] = "06 23 46|23 20",
            ['Z'] = "06 46 00 40",
        };

        // Grid units per character advance (4 wide plus 2 between) over a height of 6 units.
        const double Advance = 6.0, Units = 6.0;

        /// <summary>
        /// The last character has no trailing gap, hence the minus 2. Example: "X12" at height 6 is
        /// (18 − 2) × 1 = 16 wide.
        /// </summary>
        public static double Width(string text, double height) => text.Length == 0 ? 0 : (text.Length * Advance - 2) * height / Units;

        /// <summary>The strokes of the text as point runs, lower left corner at origin, in the XY plane.</summary>
        public static List<List<Point3d>> Strokes(string text, Point3d origin, double height)
        {
            double unit = height / Units;
            var result = new List<List<Point3d>>();
            for (int c = 0; c < text.Length; c++)
            {
                // Upper-casing lets lower-case labels use the same glyphs. A skipped character
                // still shifts later ones, because the position uses c.
                if (!Glyphs.TryGetValue(char.ToUpperInvariant(text[c]), out string glyph)) continue;
                foreach (var stroke in glyph.Split('|'))
                    result.Add(stroke.Split(' ')
                        .Select(g => new Point3d(origin.X + (c * Advance + (g[0] - '0')) * unit, origin.Y + (g[1] - '0') * unit, origin.Z))
                        .ToList());
            }
            return result;
        }
    }
}
