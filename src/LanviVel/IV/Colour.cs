/*
 * Holds an RGB colour whose three components are clamped to 0–1 when constructed and can be read
 * back as bytes, as an uppercase "#RRGGBB" hex string, or as one weighted brightness value.
 */
using System;
namespace LanviVel.IV
{
    public class Colour
    {

        public double R
        {
            get;
            private set;
        }

        public double G
        {
            get;
            private set;
        }

        public double B
        {
            get;
            private set;
        }

        public Colour(double r, double g, double b)
        {
            R = Clip(r);
            G = Clip(g);
            B = Clip(b);
        }

        public void AsBytes(out byte r, out byte g, out byte b)
        {
            // Scaling truncates rather than rounds, so 0.5 gives 127.5 and is stored as 127, while
            // 1.0 gives 255.
            r = (byte)(R * 255);
            g = (byte)(G * 255);
            b = (byte)(B * 255);
        }

        public string AsString()
        {
            byte r, g, b;
            AsBytes(out r, out g, out b);

            return string.Format("#{0:X2}{1:X2}{2:X2}", r, g, b);
        }

        public double AsHSP()
        {
            // The weights sum to 1, so white gives 1 and pure green (0, 1, 0) gives the square
            // root of 0.587, about 0.766.
            return Math.Sqrt(0.299 * (R * R) + 0.587 * (G * G) + 0.114 * (B * B));
        }

        private double Clip(double c)
        {
            if (c > 1)
            {
                return 1;
            }
            else if (c < 0)
            {
                return 0;
            }
            else
            {
                return c;
            }
        }
    }
}
