using System;
using System.IO;
using System.Security.Cryptography;

namespace T7Jukebox.Util
{
    /// <summary>
    /// The game's bank cipher: AES in ECB mode, no IV and no padding, so callers pass only the
    /// multiple-of-16 prefix and copy the tail through themselves. The key is not shipped; it is
    /// read as hex text from bnk.key in the working directory.
    /// </summary>
    public static class BNKCrypto
    {
        public static byte[] DecryptSoundbank(byte[] data)
        {
            using (Aes aes = CreateCipher())
            {
                return aes.DecryptEcb(data, PaddingMode.None);
            }
        }

        public static byte[] EncryptSoundbank(byte[] data)
        {
            using (Aes aes = CreateCipher())
            {
                return aes.EncryptEcb(data, PaddingMode.None);
            }
        }

        private static Aes CreateCipher()
        {
            Aes aes = Aes.Create();
            aes.Key = Convert.FromHexString(File.ReadAllText("bnk.key").Trim());
            return aes;
        }
    }
}
