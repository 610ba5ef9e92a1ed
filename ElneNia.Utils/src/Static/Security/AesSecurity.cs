/*
 * Encrypts and decrypts strings with AES, using a key and IV that Rfc2898DeriveBytes derives from
 * a fixed password and salt. Encrypt returns Base64 text built on EncryptStringToBytes. The two
 * Decrypt overloads undo that: the string one decodes Base64 and delegates to the byte one. Both
 * directions must derive the key and IV in exactly the same way, because the output stores nothing
 * else about them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElneNia.Utils.Static.Security
{
    public static class AesSecurity
    {
        public static string Encrypt(string plainText)
        {
            if (plainText == null) throw new ArgumentNullException("Cannot encrypt an empty string");

            return Convert.ToBase64String(EncryptStringToBytes(plainText));
        }

        /// <summary>
        /// The StreamWriter's default encoding writes the text as UTF-8, and the StreamReader in
        /// Decrypt reads it back by default.
        /// </summary>
        public static byte[] EncryptStringToBytes(string plainText)
        {
            if (plainText == null) throw new ArgumentNullException("Attempting to encrypt an empty string value");

            Aes aesAlg = null;
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;
            StreamWriter swEncrypt = null;

            using (aesAlg = Aes.Create())
            {
                try
                {
                    var derivedData = new Rfc2898DeriveBytes("PASSWORD_PLACEHOLDER", Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"));
                    // Key and IV come from one derived byte sequence: the first 32 bytes form an
                    // AES-256 key and the next 16 the IV. The order of these two calls therefore
                    // matters and must match Decrypt.
                    aesAlg.Key = derivedData.GetBytes(32);
                    aesAlg.IV = derivedData.GetBytes(16);

                    var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                    memoryStream = new MemoryStream();
                    cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
                    swEncrypt = new StreamWriter(cryptoStream);
                    swEncrypt.Write(plainText);
                }
                finally
                {
                    // Closing the writer first flushes its text into the CryptoStream, and closing
                    // that stream then writes the final padded block; in the reverse order the
                    // tail of the ciphertext would be lost.
                    if (swEncrypt != null) swEncrypt.Close();
                    if (cryptoStream != null) cryptoStream.Close();
                    if (memoryStream != null) memoryStream.Close();
                    if (aesAlg != null) aesAlg.Clear();
                }

                // MemoryStream.ToArray still returns the data after the stream is closed, which is
                // why this read can come after the finally block.
                return memoryStream.ToArray();
            }
        }

        public static string Decrypt(string encryptedString)
        {
            if (encryptedString == null) throw new ArgumentNullException("Cannot decrypt a null string");

            return Decrypt(Convert.FromBase64String(encryptedString));
        }

        /// <summary>
        /// The input must be the exact bytes that EncryptStringToBytes produced; an empty array is
        /// rejected before any decryption starts.
        /// </summary>
        public static string Decrypt(byte[] encryptedArray)
        {
            if (encryptedArray.Length == 0) throw new ArgumentNullException("Cannot decrypt an empty byte array");

            Aes aesAlg = null;
            MemoryStream memoryStream = null;
            CryptoStream cryptoStream = null;
            StreamReader srDecrypt = null;

            string plaintext = null;

            using (aesAlg = Aes.Create())
            {
                try
                {
                    var derivedData = new Rfc2898DeriveBytes("PASSWORD_PLACEHOLDER", Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"));
                    aesAlg.Key = derivedData.GetBytes(32);
                    aesAlg.IV = derivedData.GetBytes(16);

                    var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    memoryStream = new MemoryStream(encryptedArray);
                    cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
                    srDecrypt = new StreamReader(cryptoStream);
                    plaintext = srDecrypt.ReadToEnd();
                }
                catch
                {
                    // Any failure, such as a wrong length or bad padding from altered data, is
                    // rethrown as a plain Exception without the original as inner exception, so
                    // callers cannot tell the causes apart.
                    throw new Exception("Error during decryption");
                }
                finally
                {
                    if (srDecrypt != null) srDecrypt.Close();
                    if (cryptoStream != null) cryptoStream.Close();
                    if (memoryStream != null) memoryStream.Close();
                    if (aesAlg != null) aesAlg.Clear();
                }

                return plaintext;
            }
        }
    }
}
