namespace LanviVel
{
    /// <summary>
    /// CoAP defined enums common between protocol and module implentations
    /// </summary>
    public static class CoAPConstants
    {
        #region Image Indexes
        /// <summary>
        /// Image indexes start at 1. No image uses 0 here.
        /// </summary>
        public const int DataImageAppIdx = 1;
        public const int DataImageEEPROMIdx = 2;
        public const int DataImageCPLDUFMIdx = 3;
        #endregion Image Indexes

    }

    /// <summary>
    /// CoAP Resource types
    /// </summary>
    public enum CoAPResourceType
    {
        /// <summary>
        /// Values are implicit, 0 to 6 in order, so reordering changes them.
        /// </summary>
        Measurement,
        Fault,
        Image,
        Setting,
        Sys,
        Misc,
        Path
    };
   
}
