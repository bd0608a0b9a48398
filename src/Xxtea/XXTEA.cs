/*
 * Implements the XXTEA block cipher over 32-bit words, with byte wrappers that convert in the
 * host's byte order, run the cipher and write the words back at the same offset.
 */
namespace Xxtea
{
    using System;

    internal class XXTEA
    {
        private const uint DELTA = 0x9e3779b9;

        /// <summary>
        /// Positive n encrypts the first n words of v in place, and negative n decrypts the first
        /// -n words. An n of -1, 0 or 1 changes nothing. There are 6 + 52/n rounds, e.g. 32 for two
        /// words and 19 for four. Decryption starts sum at rounds times DELTA and steps down. key
        /// needs at least four words, indexed by p &amp; 3 ^ e.
        /// </summary>
        public static void btea(uint[] v, int n, uint[] key)
        {
            if (n > 1)
            {
                int q = 6 + 52 / n;
                uint sum = 0;
                uint z = v[n - 1];
                do
                {
                    sum += DELTA;
                    uint e = (sum >> 2) & 3;
                    uint y;
                    for (int p = 0; p < n - 1; p++)
                    {
                        y = v[p + 1];
                        z = v[p] += ((z >> 5 ^ y << 2) + (y >> 3 ^ z << 4)) ^ ((sum ^ y) + (key[p & 3 ^ e] ^ z));
                    }
                    y = v[0];
                    z = v[n - 1] += ((z >> 5 ^ y << 2) + (y >> 3 ^ z << 4)) ^ ((sum ^ y) + (key[(n - 1) & 3 ^ e] ^ z));
                }
                while (--q > 0);
            }
            else if (n < -1)
            {
                n = -n;
                int q = 6 + 52 / n;
                uint sum = (uint)q * DELTA;
                uint y = v[0];
                do
                {
                    uint e = (sum >> 2) & 3;
                    uint z;
                    for (int p = n - 1; p > 0; p--)
                    {
                        z = v[p - 1];
                        y = v[p] -= ((z >> 5 ^ y << 2) + (y >> 3 ^ z << 4)) ^ ((sum ^ y) + (key[p & 3 ^ e] ^ z));
                    }
                    z = v[n - 1];
                    y = v[0] -= ((z >> 5 ^ y << 2) + (y >> 3 ^ z << 4)) ^ ((sum ^ y) + (key[0 & 3 ^ e] ^ z));
                    sum -= DELTA;
                }
                while (--q > 0);
            }
        }

        /// <summary>
        /// len must be a multiple of 4, otherwise it returns false and leaves output untouched. The
        /// result is written into output at the same offset it was read from. A 4-byte block is one
        /// word, which btea leaves alone, so output gets a plain copy.
        /// </summary>
        public static Boolean EncryptBytes(byte[] data, byte[] output, int offset, int len, uint[] key)
        {

            if (len % 4 != 0)
                return false;

            uint[] scratch = ByteBlockToInt(data, len, offset);
            btea(scratch, len / 4, key);
            IntBlockToBytes(scratch, output, offset);

            return true;
        }

        /// <summary>
        /// Mirrors EncryptBytes with a negated word count, under the same length rule and offset.
        /// </summary>
        public static Boolean DecryptBytes(byte[] data, byte[] output, int offset, int len, uint[] key)
        {

            if (len % 4 != 0)
                return false;

            uint[] scratch = ByteBlockToInt(data, len, offset);
            btea(scratch, -(len / 4), key);
            IntBlockToBytes(scratch, output, offset);

            return true;
        }

        /// <summary>
        /// Reads len/4 words starting at offset, so the word values follow the host's byte order.
        /// </summary>
        public static uint[] ByteBlockToInt(byte[] block, int len, int offset)
        {

            uint[] u32Data = new uint[len / 4];

            for (int i = 0; i < len; i += 4)
                u32Data[i / 4] = System.BitConverter.ToUInt32(block, i + offset);

            return u32Data;
        }

        /// <summary>
        /// Writes four bytes per word starting at offset, so block must have room for every word.
        /// </summary>
        public static void IntBlockToBytes(uint[] u32Data, byte[] block, int offset)
        {
            int i = 0;

            foreach (uint d in u32Data)
            {
                byte[] b = System.BitConverter.GetBytes(d);

                for (int x = 0; x < 4; x++)
                    block[offset + i++] = b[x];

            }
        }
    }
}
