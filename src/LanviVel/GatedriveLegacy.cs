namespace LanviVel.Protob.Gatedrive
{
    /// <summary>
    /// Legacy gate-drive firmware wants the mode on the wire even when it is the zero value.
    /// The mode field has explicit presence (Gatedrive.proto), so a mode that has been set is
    /// always written; the flag records that the message is meant for such firmware.
    /// </summary>
    public sealed partial class mode
    {
        public bool SerializeDefaultValues { get; set; }
    }

    public sealed partial class nalp_mode
    {
        public bool SerializeDefaultValues { get; set; }
    }
}
