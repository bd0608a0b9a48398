/*
 * Plain data holders for long-term records. LongTermDeviceData bundles six averaged values for one
 * device. LongTermDataPoint pairs upper and lower device data with three reference temperatures
 * and two IR thermocouple temperatures. LongTermDeviceData fields are readonly, while
 * LongTermDataPoint fields are public and writable.
 */
namespace LanviVel.IV
{
	public class LongTermDeviceData
	{
		public readonly double IRMSAvg;
        public readonly double IPeakAvg;
		public readonly double TjiEstAvg;
		public readonly double TjdEstAvg;
        public readonly double TjiActAvg;
        public readonly double TjdActAvg;

        public LongTermDeviceData(double i_rms_avg, double i_peak_avg, double tji_est_avg, double tjd_est_avg, double tji_act_avg, double tjd_act_avg)
        {
            IRMSAvg = i_rms_avg;
            IPeakAvg = i_peak_avg;
            TjiEstAvg = tji_est_avg;
            TjdEstAvg = tjd_est_avg;
            TjiActAvg = tji_act_avg;
            TjdActAvg = tjd_act_avg;
        }
	}

	public class LongTermDataPoint
    {
        public LongTermDeviceData Upper;
        public LongTermDeviceData Lower;

        public double Tref1DegC;
        public double Tref2DegC;
        public double Tref3DegC;
        public double IRTherm1DegC;
        public double IRTherm2DegC;

        /// <summary>
        /// The upper and lower objects are stored by reference, so later changes to them show
        /// through this point.
        /// </summary>
        public LongTermDataPoint(LongTermDeviceData upper, LongTermDeviceData lower, double tref1_degC, double tref2_degC, double tref3_degc, double irtherm1_degc, double irtherm2_degc)
        {
            Upper = upper;
            Lower = lower;

            Tref1DegC = tref1_degC;
            Tref2DegC = tref2_degC;
            Tref3DegC = tref3_degc;
            IRTherm1DegC = irtherm1_degc;
            IRTherm2DegC = irtherm2_degc;
        }
    }
}
