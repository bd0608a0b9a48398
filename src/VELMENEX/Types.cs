using LanviVel.IV;

namespace VELMENEX
{
    /// <summary>
    /// Enumeration with the role of this device. Represents TJ.Role SCPI enum value.
    /// </summary>
    public enum Role
    {
        /// <summary>
        /// Master Tj Role
        /// </summary>
        Master = 0,
        /// <summary>
        /// Slave TJ Role
        /// </summary>
        Slave,
    };

    /// <summary>
    /// Enumeration with possible Thermistor device types.
    /// </summary>
    public enum ThermType
    {
        /// <summary>
        /// Negative Temperature Coefficient sensor (reduces resistance with increased temperature)
        /// </summary>
        ThermNTC = 0,
        /// <summary>
        /// Positive Temperature Coefficient sensor (increases resistance with increased temperature)
        /// </summary>
        ThermPTC
    };

    /// <summary>
    /// Enumeration with possible Units of time Eval board is configured with.
    /// </summary>
    public enum TimeUnits
    {
        /// <summary>
        /// Values are positional: Microseconds 0, Milliseconds 1, Seconds 2. Inserting a member
        /// shifts every later value.
        /// </summary>
        Microseconds = 0,
        Milliseconds,
        Seconds
    };
}
