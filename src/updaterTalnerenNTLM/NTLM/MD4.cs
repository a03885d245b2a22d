using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;

namespace updaterTalnerenNTLM.Cipher
{
    /// <summary>
    /// MD4 digest, computed by BouncyCastle.
    /// </summary>
    class MD4
    {
        public byte[] ComputeHash(byte[] data)
        {
            return DigestUtilities.DoFinal(new MD4Digest(), data);
        }
    }
}
