/*
 * SilkroadBlowfish: the Blowfish block cipher in ECB mode on 8-byte blocks, as the pk2 archive readers
 * use it for their directory blocks and as the packet security uses it for encrypted packets. Keys of
 * any length from 4 to 56 bytes are accepted (the archive keys are 6 bytes, the session keys 8). The
 * cipher itself comes from BouncyCastle; this class only walks the blocks in place.
 */
using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace TorleTia.Core
{
    public sealed class SilkroadBlowfish
    {
        private BlowfishEngine _enc;
        private BlowfishEngine _dec;

        public void Initialize(byte[] key)
        {
            _enc = new BlowfishEngine();
            _enc.Init(true, new KeyParameter(key));
            _dec = new BlowfishEngine();
            _dec.Init(false, new KeyParameter(key));
        }

        /// <summary>Decrypts whole 8-byte blocks in place; a trailing partial block is left as it is.</summary>
        public void DecryptInPlace(byte[] buf, int offset, int length)
        {
            Run(_dec, buf, offset, length);
        }

        /// <summary>Encrypts whole 8-byte blocks in place; a trailing partial block is left as it is.</summary>
        public void EncryptInPlace(byte[] buf, int offset, int length)
        {
            Run(_enc, buf, offset, length);
        }

        private static void Run(BlowfishEngine engine, byte[] buf, int offset, int length)
        {
            if (engine == null) throw new InvalidOperationException("Blowfish anahtarı yüklenmedi.");
            for (int i = 0; i + 8 <= length; i += 8)
                engine.ProcessBlock(buf, offset + i, buf, offset + i);
        }
    }
}
