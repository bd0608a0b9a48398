/*
 * Holds one sampled reading for an upper and a lower device. Each device is a Point with current,
 * flags, voltage and four temperatures, and the sample also carries three reference temperatures
 * and two thermocouple readings. Clone copies a Sample together with both Points. CorrectForDiode
 * and SquareI, which change a Point in place, can then be applied to the copy without altering the
 * original.
 */
namespace LanviVel.IV
{
    public class Sample
    {
        public Point Upper
        {
            get;
            private set;
        }

        public Point Lower
        {
            get;
            private set;
        }

        public readonly double Tref1DegC;

        public readonly double Tref2DegC;

        public readonly double Tref3DegC;

        public readonly double ThermoCouple1;

        public readonly double ThermoCouple2;

        /// <summary>
        /// Leaves the five temperature fields at 0.
        /// </summary>
        public Sample(Point upper, Point lower)
        {
            Upper = upper;
            Lower = lower;
        }

        public Sample(double upper_i, int upper_i_flags, double upper_v,
                        double lower_i, int lower_i_flags, double lower_v,
                        double upper_tjiest, double upper_tjiact,
                        double upper_tjdest, double upper_tjdact,
                        double lower_tjiest, double lower_tjiact,
                        double lower_tjdest, double lower_tjdact,
                        double tref1_degc, double tref2_degc, double tref3_degc,
                        double therm1_degc, double therm2_degc)
        {
            // Sample's parameters come in est, act pairs per temperature, while Point takes both
            // est values and then both act values, so the arguments are reordered here.
            Upper = new Point(upper_i, upper_i_flags, upper_v, upper_tjiest, upper_tjdest, upper_tjiact, upper_tjdact);
            Lower = new Point(lower_i, lower_i_flags, lower_v, lower_tjiest, lower_tjdest, lower_tjiact, lower_tjdact);

            Tref1DegC = tref1_degc;
            Tref2DegC = tref2_degc;
            Tref3DegC = tref3_degc;
            ThermoCouple1 = therm1_degc;
            ThermoCouple2 = therm2_degc;
        }

        public Sample Clone()
        {
            // MemberwiseClone copies the readonly doubles. The Points are then replaced with their
            // own copies, because they can be changed in place.
            Sample s = (Sample)this.MemberwiseClone();
            s.Upper = Upper.Clone();
            s.Lower = Lower.Clone();

            return s;
        }
    }

    public class Point
    {
		public double I
		{
			get;
			private set;
		}

        /// <summary>
        /// Computed from the current I, so after SquareI it returns the fourth power of the
        /// original current.
        /// </summary>
        public double ISquared
        {
            get { return I * I; }
            private set { ISquared = value; }
        }

        public double V
        {
            get;
            private set;
        }

        public readonly double TjiEstDegC;

        public readonly double TjdEstDegC;

        public readonly double TjiActDegC;

        public readonly double TjdActDegC;

        public int IFlags
        {
            get;
            private set;
        }

        public Point(double i, int iflags, double v,
                            double tjiest, double tjdest, double tjiact, double tjdact)
        {
            IFlags = iflags;
            I = i;
            V = v;

            TjiEstDegC = tjiest;
            TjdEstDegC = tjdest;

            TjiActDegC = tjiact;
            TjdActDegC = tjdact;
        }

        public Point Clone()
        {
            return (Point)MemberwiseClone();
        }

        public void CorrectForDiode()
        {
            if (I < 0) I *= -1;
            if (V < 0) V *= -1;
        }

        public void SquareI()
        {
            I *= I;
        }
    }
}
