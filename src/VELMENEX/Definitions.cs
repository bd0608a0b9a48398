/*
 * Declares the callback signatures that receive data stream and IR temperature results. It also
 * holds the board constants: an SCPI version floor of 1.0, a 10000 ms stream timeout, a 200 ms
 * stream image interval, a 1000 ms heartbeat, and a key and value that turn the heartbeat off.
 */
using System;
using Ionic.Zip;
using System.Xml.Serialization;

namespace VELMENEX
{
    #region Definitions

    /// <summary>
    /// Callback for received data stream results
    /// </summary>
    public delegate void DataStreamCallback(SCPI.GetNextDataStreamRequestResult rr);

    /// <summary>
    /// Callback for received IR temperature results
    /// </summary>
    public delegate void IRStreamCallback(SCPI.TJBIRTempsRequestResult rr);

    #endregion Definitions
        #region constants

    public static class Constants
    {
        /// <summary>
        /// This Constants class is separate from Insight.Constants, which uses different SCPI
        /// version values.
        /// </summary>
        public const double InvalidSCPIVersion = -1.0;
        public const double MinSCPIVersion = 1.0;
        public const int StreamTmoutMs = 10000;
        public const int StreamRXImgFreqMs = 200;
        public const int HeartBeatIntervalMs = 1000;
        /// <summary>
        /// The key is paired with HeartBeatDisableValue "yes".
        /// </summary>
        public const String HeartBeatDisableKey = "Disable TJ HeartBeat";
        public const String HeartBeatDisableValue = "yes";
    }
    #endregion constants

}
