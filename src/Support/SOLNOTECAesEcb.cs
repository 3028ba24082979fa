/*
 * Static helpers for AES in ECB mode over byte arrays, with optional PKCS7 padding, plus a bare
 * encryptor for callers that transform blocks themselves.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECAesEcb
    {
        public static Action<String> onConsole;

        public static Byte[] encrypt(Byte[] key, Byte[] data, Boolean padding = true)
        {
            onConsole?.Invoke(string.Format(av.my(-52963214), data != null ? data.Length : 0, padding));

            // The whole-array overloads pass offset 0 and the full length, while the ranged
            // overloads pass offset and count through unchanged.
            return _engine(key, data, 0, data.Length, true, padding);
        }

        public static Byte[] encrypt(Byte[] key, Byte[] data, Int32 offset, Int32 count, Boolean padding = true)
        {
            onConsole?.Invoke(string.Format(av.my(-52963294), count, offset, padding));

            return _engine(key, data, offset, count, true, padding);
        }

        public static Byte[] decrypt(Byte[] key, Byte[] data, Boolean padding = true)
        {
            onConsole?.Invoke(string.Format(av.my(-53008405), data != null ? data.Length : 0, padding));

            return _engine(key, data, 0, data.Length, false, padding);
        }

        public static Byte[] decrypt(Byte[] key, Byte[] data, Int32 offset, Int32 count, Boolean padding = true)
        {
            onConsole?.Invoke(string.Format(av.my(-53008485), count, offset, padding));

            return _engine(key, data, offset, count, false, padding);
        }

        public static ICryptoTransform encryptor(Byte[] key)
        {
            onConsole?.Invoke(string.Format(av.my(-53008572), key != null ? key.Length : 0));

            var aes = Aes.Create();

            aes.Mode = CipherMode.ECB;

            // With no padding, every input to the returned encryptor must be whole 16-byte blocks,
            // and the caller owns the transform.
            aes.Padding = PaddingMode.None;

            aes.Key = key;

            var transform = aes.CreateEncryptor();
            aes.Dispose();
            return transform;
        }

        private static Byte[] _engine(Byte[] key, Byte[] data, Int32 offset, Int32 count, Boolean encrypt, Boolean padding)
        {
            onConsole?.Invoke(string.Format(av.my(-53008517), count, offset, encrypt, padding));

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;

                // With padding off, count must be a multiple of 16 or the transform throws. With
                // PKCS7, encryption adds 1 to 16 bytes, so 20 bytes become 32 and 32 become 48,
                // and decryption strips them again.
                aes.Padding = padding ? PaddingMode.PKCS7 : PaddingMode.None;

                // The key must be 16, 24 or 32 bytes, which selects AES-128, 192 or 256.
                aes.Key = key;

                using (var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    // One final-block call transforms the whole range, and no IV is set because
                    // ECB uses none.
                    return transform.TransformFinalBlock(data, offset, count);
                }
            }
        }
    }
}
