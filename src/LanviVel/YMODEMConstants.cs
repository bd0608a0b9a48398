/*
 * Sets the YMODEM framing sizes, control bytes and retry count used when sending in blocks.
 */
namespace LanviVel
{
    public static class YMODEMConstants
    {
        /// <summary>
        /// Packet Defines
        /// </summary>
        public const int BlockSize = 1024;
        /// <summary>
        /// 1024 + 5 = 1029 bytes, the data block plus five framing bytes.
        /// </summary>
        public const int PduSize = BlockSize + 5;
        public const byte PduStartByte = 0x02;
        public const int CRCSeed = 0;
        public const byte CPMEOF = 0x1A;
        public const byte ACK = 0x06;
        public const byte NAK = 0x15;
        public const byte EOT = 0x04;
        /// <summary>
        /// This is the send retry limit.
        /// </summary>
        public const int TxRetries = 10;
    }
}
