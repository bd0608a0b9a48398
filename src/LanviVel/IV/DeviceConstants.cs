/*
 * Names the device kinds and their positions, and lists the twelve individual devices: three
 * diodes and three IGBTs at each position.
 */
namespace LanviVel.IV
{
    public enum DeviceType
    {
        IGBT,
        Diode
    };

    public enum DevicePos
    {
        Upper,
        Lower
    };

    public enum Device
    {
        Lower_Diode_1,
        Lower_Diode_2,
        Lower_Diode_3,
        Lower_IGBT_1,
        Lower_IGBT_2,
        Lower_IGBT_3,
        Upper_Diode_1,
        Upper_Diode_2,
        Upper_Diode_3,
        Upper_IGBT_1,
        Upper_IGBT_2,
        Upper_IGBT_3,
        /// <summary>
        /// Since the values run from 0, Num_Devices is 12, the number of devices.
        /// </summary>
        Num_Devices
    };
}
