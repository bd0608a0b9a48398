namespace Insight
{
    public static class EncryptionKeys
    {
        /// <summary>
        /// 128-bit XXTEA key for the gate-drive unlock handshake and the UFM blocks. This is the
        /// demo key that the program and the demo device (SCPI.Dummy) share.
        /// </summary>
        public static readonly uint[] Default = { 0x3A6C1F29, 0xD4E85B07, 0x91B2C64E, 0x5F0873AD };
    }
}
