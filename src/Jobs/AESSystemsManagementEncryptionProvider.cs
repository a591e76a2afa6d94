/*
 * Encrypts strings with AES under one fixed key and reverses that: Encrypt returns Base64 of a
 * fresh random IV followed by the ciphertext, and Decrypt splits those 16 IV bytes off the front
 * before decrypting the rest.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    public class AESSystemsManagementEncryptionProvider : ISystemsManagementEncryptionProvider
    {
        private byte[] _key;
        private const int IVLength = 16;

        public AESSystemsManagementEncryptionProvider(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException(nameof(key));

            // Aes accepts only 16, 24 or 32 byte keys, so a 32-character ASCII key gives AES-256
            // while a 20-character one fails at CreateEncryptor or CreateDecryptor.
            _key = Encoding.UTF8.GetBytes(key);
        }

        /// <inheritdoc/>
        public string Encrypt(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException(nameof(data));
            }

            using (var aes = Aes.Create())
            using (var ms = new MemoryStream())
            {
                // The standard AES block size is 16 bytes, and every message must start with the IV
                ms.Write(aes.IV);

                var encryptor = aes.CreateEncryptor(_key, aes.IV);
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                using (var sw = new StreamWriter(cs))
                {
                    sw.Write(data);
                }

                // Disposing the writer and CryptoStream flushes the last padded block first;
                // "hello" gives 16 IV bytes plus one 16-byte block, 32 bytes or 44 Base64
                // characters.
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <inheritdoc/>
        public string Decrypt(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentNullException(nameof(data));
            }

            using (var aes = Aes.Create())
            using (var ms = new MemoryStream(Convert.FromBase64String(data)))
            {
                // The standard AES block size is 16 bytes, and every message must start with the IV
                var iv = new byte[IVLength];
                // The CryptoStream below continues from here, so it sees only the ciphertext.
                ms.Read(iv, 0, IVLength);

                var decryptor = aes.CreateDecryptor(_key, iv);
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
