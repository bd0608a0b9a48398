/*
 * A linear interval used to map values onto a 0 to 1 scale and back. Extent is stored rather than
 * computed, and only the constructor and Set keep it equal to Max − Min; assigning Min or Max
 * directly does not update it.
 */
using System;

namespace LanviVel.IV
{
    [Serializable]
    public class Range
    {
        public double Min
        {
            get;
            set;
        }

        public double Max
        {
            get;
            set;
        }

        public double Extent
        {
            get;
            set;
        }

        private Range() { }

        public Range(double min, double max)
        {
            Min = min;
            Max = max;
            Extent = max - min;
        }

        public void Set(double min, double max)
        {
            Min = min;
            Max = max;
            Extent = max - min;
        }

        public void Set(Range r)
        {
            Set(r.Min, r.Max);
        }

        public bool Contains(double v)
        {
            return v >= Min && v <= Max;
        }

        public bool GetPositionInRange(double v, out double pos)
        {
            // Not clipped. In a 20 to 80 range, v = 95 gives 1.25 and returns false, while v = 50
            // gives 0.5 and returns true.
            pos = (v - Min) / Extent;

            return Contains(v);
        }

        public bool GetValueFromPosition(double pos, out double v)
        {
            // Only positions from 0 to 1 map back to a value. For example, 0.25 in a 20 to 80
            // range gives 35.
            if (pos < 0 || pos > 1)
            {
                v = 0;
                return false;
            }

            v = Min + pos * Extent;
            return true;
        }

        public double GetPositionInRange(double v)
        {
            if (v < Min) return 0;
            if (v > Max) return 1;

            return GetPositionInRangeUnClipped(v);
        }

        /// <summary>
        /// When Min equals Max, Extent is 0 and the division yields infinity or NaN.
        /// </summary>
        public double GetPositionInRangeUnClipped(double v)
        {
            return (v - Min) / Extent;
        }
    }
}
