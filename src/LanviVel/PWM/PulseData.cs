namespace LanviVel.PWM
{
    /// <summary>
    /// The settings of one Pulse, in microseconds, as saved to and loaded from a pulse file.
    /// </summary>
    public class PulseData
    {
        public double StartOffset_us { get; set; }
        public double Offset1_us { get; set; }
        public double OnTime1_us { get; set; }
        public double Offset2_us { get; set; }
        public double OnTime2_us { get; set; }
        public double Period_us { get; set; }
        public Pulse.Type Type { get; set; }
    }
}
