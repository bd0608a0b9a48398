namespace Insight
{
    /// <summary>
    /// XXTEA over whole blocks (a multiple of 4 bytes, the UFM uses 128). The key is the default key
    /// with its first word mixed with the block's byte address, so equal plain blocks at
    /// different addresses encrypt differently and a block decrypts only with its own address.
    /// </summary>
    public static class FileEncryption
    {
        public enum FileType
        {
            Configuration
        }

        public static byte[] EncryptData(byte[] data, FileType type, int byteAddress)
        {
            byte[] output = new byte[data.Length];
            Xxtea.XXTEA.EncryptBytes(data, output, 0, data.Length, BlockKey(byteAddress));
            return output;
        }

        public static byte[] DecryptData(byte[] data, FileType type, int byteAddress)
        {
            byte[] output = new byte[data.Length];
            Xxtea.XXTEA.DecryptBytes(data, output, 0, data.Length, BlockKey(byteAddress));
            return output;
        }

        private static uint[] BlockKey(int byteAddress)
        {
            uint[] key = (uint[])EncryptionKeys.Default.Clone();
            key[0] ^= (uint)byteAddress;
            return key;
        }
    }
}
