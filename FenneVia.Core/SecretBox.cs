using System.Security.Cryptography;
using System.Text;

namespace FenneVia.Core
{
    /// <summary>Encrypts what a request carries as "appKeySecure".</summary>
    public static class SecretBox
    {
        /// <summary>
        /// AES-256-CBC with a key derived from <see cref="Globals.AppAuth"/> by SHA-256 and a fresh
        /// random IV, which is prepended to the cipher text; the whole is sent as Base64.
        /// </summary>
        public static string EncryptDataToSend(string text)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Globals.AppAuth));
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            return Convert.ToBase64String([.. aes.IV, .. cipher]);
        }
    }
}
