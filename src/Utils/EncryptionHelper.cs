using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GH_Plugin.InlineChat.Utils
{
    /// <summary>
    /// Symmetric encryption for the plugin's local files (API key, state store, definition
    /// snapshots). Each store derives its own key from its salt; the cipher text is the random IV
    /// followed by the AES-CBC output.
    /// </summary>
    public static class EncryptionHelper
    {
        private const int KeySize = 32;
        private const int IvSize = 16;
        private const int Iterations = 10000;

        /// <summary>
        /// Derives a 256-bit key from the salt and the current user and machine, so a file copied
        /// to another account does not decrypt.
        /// </summary>
        public static byte[] GenerateEncryptionKey(string salt)
        {
            var password = Environment.MachineName + "|" + Environment.UserName;
            using (var kdf = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), Iterations))
            {
                return kdf.GetBytes(KeySize);
            }
        }

        public static byte[] EncryptString(string plainText, byte[] key)
        {
            return EncryptBytes(Encoding.UTF8.GetBytes(plainText ?? string.Empty), key);
        }

        public static string DecryptString(byte[] cipherData, byte[] key)
        {
            return Encoding.UTF8.GetString(DecryptBytes(cipherData, key));
        }

        public static byte[] EncryptBytes(byte[] plainData, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        crypto.Write(plainData, 0, plainData.Length);
                    }
                    return output.ToArray();
                }
            }
        }

        public static byte[] DecryptBytes(byte[] cipherData, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                var iv = new byte[IvSize];
                Buffer.BlockCopy(cipherData, 0, iv, 0, IvSize);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(cipherData, IvSize, cipherData.Length - IvSize);
                }
            }
        }
    }
}
