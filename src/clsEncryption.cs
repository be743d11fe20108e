using System;
using System.Security.Cryptography;
using System.Text;

namespace lorbeLor
{
    /// <summary>
    /// AES-256-CBC as the stored values are written: the key is the SHA-256 of the key text, the IV
    /// is sixteen zero bytes, PKCS7 padding, Base64 cipher text and UTF-8 plain text. An empty
    /// cipher text, such as a missing mobile number, is an empty plain text.
    /// </summary>
    class clsEncryption
    {
        public string AesDecryptString(string cipherText, string key)
        {
            if (cipherText == "")
            {
                return "";
            }
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                aes.IV = new byte[16];
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
                }
            }
        }
    }
}
