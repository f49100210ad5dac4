namespace PeltaRio.Core.Misc
{
    /// <summary>
    /// Interface that handles all encryption and decryption methodologies.
    /// </summary>
    public interface IEncryption
    {
        /// <summary>
        /// Encryps the passed in value/
        /// </summary>
        /// <param name="value">String to encrypt.</param>
        /// <returns>Encrypted string.</returns>
        string Encrypt(string value);

        /// <summary>
        /// Decrypts the passed in value.
        /// </summary>
        /// <param name="value">String to decrypt.</param>
        /// <returns>String after it has been decrypted.</returns>
        string Decrypt(string value);
    }
}
