/*
 * Holds SCPI version thresholds as plain doubles, including minimums for individual features.
 */
namespace Insight
{
    /// <summary>
    /// Shared configuration constants.
    /// </summary>
    public static class Constants
    {
        public const double MinSCPIVersion = 0.7;
        public const double DfltSCPIVersion = 0.9;
        /// <summary>
        /// At -1.0 this sits below every other version listed here.
        /// </summary>
        public const double InvalidSCPIVersion = -1.0;
        public const double MinSCPIInstancesVersion = 0.8;
        public const double MinSCPIAutoRescanVersion = 0.8;
        public const double MinSCPICoapTmoutVerson = 0.8;
    }
}
