using System;
using System.Security.Cryptography;
using System.Text;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// Encrypts and decrypts short strings with an RSA key kept in the machine's key container
    /// named "SystemsManagement", so both directions work only where that container exists.
    /// </summary>
    public class RSASystemsManagementEncryptionProvider :
        ISystemsManagementEncryptionProvider
    {        
        public RSASystemsManagementEncryptionProvider()
        {

        }

        /// <summary>
        /// The input is UTF-8 encoded and the result is Base64 text. PKCS#1 v1.5 padding is used
        /// because fOAEP is false, which limits the plain text to the key size in bytes minus 11.
        /// </summary>
        public string Encrypt(string data)
        {
            // Create a new instance of RSACryptoServiceProvider.
            RSACryptoServiceProvider RSAalg = GetSystemsManagementCryptoProvider();

            // Export the public RSA key parameters
            var RSAKeyInfo = RSAalg.ExportParameters(false);

            // Import key (for use in encryption).
            RSAalg.ImportParameters(RSAKeyInfo);

            // The plain text data to be encrypted
            var dataBytes = Encoding.UTF8.GetBytes(data);

            // Encrypt the bytes.
            byte[] encryptedText = RSAalg.Encrypt(dataBytes, false);

            // Convert byte[] to base64 encoded string
            return Convert.ToBase64String(encryptedText);
        }

        /// <summary>
        /// Expects Base64 text produced by Encrypt with the same container key. Malformed Base64 or
        /// a key mismatch throws instead of returning a value.
        /// </summary>
        public string Decrypt(string data)
        {
            // Create a new instance of RSACryptoServiceProvider.
            var RSAalg = GetSystemsManagementCryptoProvider();

            // Convert base64 encoded string to byte[]
            var dataBytes = Convert.FromBase64String(data);

            // Decrypt byte[] into original message
            var originalMessage = RSAalg.Decrypt(dataBytes, false);

            // Convert the decrypted message back to a string
            return Encoding.UTF8.GetString(originalMessage);
        }

        /// <summary>
        /// Each call opens the same named container, so the key persists across calls and restarts
        /// instead of being regenerated.
        /// </summary>
        private static RSACryptoServiceProvider GetSystemsManagementCryptoProvider()
        {
            var cspParameters = new CspParameters
            {
                KeyContainerName = "SystemsManagement",
            };

            // Create a new instance of RSACryptoServiceProvider        
            return new RSACryptoServiceProvider(cspParameters);
        }
    }
}
