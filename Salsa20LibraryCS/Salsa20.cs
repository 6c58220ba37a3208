using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Salsa20LibraryCS
{
    /// <summary>
    /// Salsa20 stream cipher with one shared state, in the order of the eSTREAM calls: SetupKey,
    /// then SetupIV (which starts the key stream at its first block), then EncryptBytes as often as
    /// needed. The key stream runs on from one EncryptBytes call to the next until the next SetupIV,
    /// so data cut into segments or blocks is encrypted as one stream. Runs on BouncyCastle's
    /// Salsa20Engine (20 rounds, 16- or 32-byte key, 8-byte IV).
    /// </summary>
    public static class Salsa20
    {
        private static readonly Salsa20Engine _engine = new Salsa20Engine();
        private static byte[] _key;

        public static void SetupKey(byte[] key)
        {
            _key = (byte[])key.Clone();
        }

        public static void SetupIV(byte[] iv)
        {
            _engine.Init(true, new ParametersWithIV(new KeyParameter(_key), iv));
        }

        /// <summary>
        /// XORs the next bytes of the key stream into data, in place. encrypt tells encryption
        /// (true) from decryption (false); for a stream cipher both are the same XOR.
        /// </summary>
        public static void EncryptBytes(byte[] data, bool encrypt)
        {
            _engine.ProcessBytes(data, 0, data.Length, data, 0);
        }
    }
}
