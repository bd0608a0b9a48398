using System;
using System.Collections.Generic;

namespace LanviVel.IV
{
    /// <summary>
    /// Colour maps for the temperature scales: a list of colours from the cold end (index 0) to
    /// the hot end.
    /// </summary>
    public static class ColourSchemes
    {
        public enum ColourScheme
        {
            Jet
        };

        private const int _num_colours = 256;

        /// <summary>
        /// Jet runs dark blue, blue, cyan, yellow, red, dark red. Each component is a trapezoid
        /// 1.5 - |4x - c| clipped to 0..1 by Colour, with c = 3 for red, 2 for green, 1 for blue.
        /// </summary>
        public static List<Colour> GenColours(ColourScheme s)
        {
            List<Colour> colours = new List<Colour>();
            for (int i = 0; i < _num_colours; i++)
            {
                double x = (double)i / (_num_colours - 1);
                colours.Add(new Colour(1.5 - Math.Abs(4 * x - 3), 1.5 - Math.Abs(4 * x - 2), 1.5 - Math.Abs(4 * x - 1)));
            }
            return colours;
        }

        /// <summary>
        /// Position 0 is the first colour and 1 the last. Positions outside 0..1 give the end
        /// colours.
        /// </summary>
        public static Colour GetColour(List<Colour> colours, double position)
        {
            int i = (int)Math.Round(position * (colours.Count - 1));
            return colours[Math.Max(0, Math.Min(colours.Count - 1, i))];
        }

        public static Colour GetColourFromRange(List<Colour> colours, Range range, double value)
        {
            return GetColour(colours, range.GetPositionInRange(value));
        }

        public static void SetColour(Cairo.Context c, Colour colour)
        {
            c.SetSourceRGB(colour.R, colour.G, colour.B);
        }

        public static void SetColour(Cairo.Context c, Colour colour, double alpha)
        {
            c.SetSourceRGBA(colour.R, colour.G, colour.B, alpha);
        }
    }
}
