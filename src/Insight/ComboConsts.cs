/*
 * Declares the numeric codes for file types and an interface whose two methods return
 * integer-keyed string tables; the interface's second method returns its table without units.
 */
using System;
using System.Collections.Generic;

namespace Insight
{
    public enum FSFileType
    {
        /// <summary>
        /// Unknown is 0x7FFF, which lies outside every other code here.
        /// </summary>
        SwitchingConfig = 0x00,
        FriendlyName = 0x80,
        RgOnValues = 0x81,
        RgOffValues = 0x82,
        RgSoftOffValues = 0x83,
        CgeValues = 0x84,
        HighVceRgOffValues = 0x85,
        Unknown = 0x7FFF
    }

    public interface ComboCfg
    {
        Dictionary<int, String> Entries();
        Dictionary<int, String> EntriesNoUnits();
    }
}
