using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace updaterTalnerenNTLM.Cipher
{
    /// <summary>
    /// Single-block DES in ECB mode, done by BouncyCastle, which unlike .NET's DES accepts the
    /// weak keys that zero-padded short passwords give.
    /// </summary>
    static class DES
    {
        /// <summary>
        /// Spreads 56 key bits over the upper 7 bits of 8 bytes; the low bits are parity bits,
        /// set to odd parity when asked.
        /// </summary>
        public static byte[] Create64BitKeyFrom56Bits(byte[] seven, bool setParity)
        {
            byte[] key = new byte[8];
            for (int index = 0; index < 8; ++index)
            {
                int high = (index > 0) ? seven[index - 1] << (8 - index) : 0;
                int low = (index < 7) ? seven[index] >> index : 0;
                key[index] = (byte)((high | low) & 0xFE);
            }

            if (setParity)
                DesParameters.SetOddParity(key);

            return key;
        }

        /// <summary>
        /// Encrypts the first 8 bytes of data with the 8-byte key.
        /// </summary>
        public static byte[] Encrypt(byte[] data, byte[] key)
        {
            DesEngine engine = new DesEngine();
            engine.Init(true, new KeyParameter(key));

            byte[] result = new byte[8];
            engine.ProcessBlock(data, 0, result, 0);
            return result;
        }
    }
}
