using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PeltaRio.MiscModule
{
    public class Encryption : Core.Misc.IEncryption
    {
        #region Fields

        private static readonly byte[] initVectorBytes = Encoding.ASCII.GetBytes("tu89geji340t89u2");

        /// <summary>
        ///     Sets the length of the key (in bits)
        /// </summary>
        private const int keysize = 256;

        /// <summary>
        ///     Sets the passphrase to use to protect the secret key
        /// </summary>
        private string _passPhrase;

        #endregion

        #region Constructors

        public Encryption(string passPhrase)
        {
            _passPhrase = passPhrase;
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Decrypts the specified cipher text.
        /// </summary>
        /// <param name="cipherText">The cipher text.</param>
        /// <returns>Decrypted string. If the specified cipher text is empty, string.Empty will be returned.</returns>
        public string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;

            var cipherTextBytes = Convert.FromBase64String(cipherText);

            using (var password = new PasswordDeriveBytes(_passPhrase, null))
            {
                var keyBytes = password.GetBytes(keysize/8);

                using (var rijndaelKey = new RijndaelManaged())
                {
                    rijndaelKey.Mode = CipherMode.CBC;

                    using (var symmetricKey = rijndaelKey.CreateDecryptor(keyBytes, initVectorBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStreamDecrypt = new CryptoStream(memoryStream, symmetricKey, CryptoStreamMode.Read))
                            {
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                // A single Read may return only part of the text, so read until the stream ends.
                                var plainTextSize = 0;
                                int read;
                                while ((read = cryptoStreamDecrypt.Read(plainTextBytes, plainTextSize, plainTextBytes.Length - plainTextSize)) > 0)
                                    plainTextSize += read;
                                return Encoding.UTF8.GetString(plainTextBytes, 0, plainTextSize);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Encrypts the specified value.
        /// </summary>
        /// <param name="value">The value to encrypt.</param>
        /// <returns>Base64 encoded cipher text. If the specified value is empty, string.Empty will be returned.</returns>
        public string Encrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var plainTextBytes = Encoding.UTF8.GetBytes(value);

            using (var password = new PasswordDeriveBytes(_passPhrase, null))
            {
                var keyBytes = password.GetBytes(keysize/8);

                using (var rijndaelKey = new RijndaelManaged())
                {
                    rijndaelKey.Mode = CipherMode.CBC;

                    using (ICryptoTransform symmetricKey = rijndaelKey.CreateEncryptor(keyBytes, initVectorBytes))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStreamEncrypt = new CryptoStream(memoryStream, symmetricKey, CryptoStreamMode.Write))
                            {
                                cryptoStreamEncrypt.Write(plainTextBytes, 0, plainTextBytes.Length);
                                cryptoStreamEncrypt.FlushFinalBlock();
                                var cipherTextBytes = memoryStream.ToArray();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
