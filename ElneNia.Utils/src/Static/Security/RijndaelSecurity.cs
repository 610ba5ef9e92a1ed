/*
 * Password-based Rijndael encryption in two layers. The byte overloads run a Rijndael transform,
 * CBC by default, with PKCS7 padding over a key and IV supplied by the caller. The string
 * overloads turn a password plus a fixed salt into that key and IV with PasswordDeriveBytes and
 * carry the result as Base64. The string forms encode text as UTF-16 (Encoding.Unicode) in both
 * directions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElneNia.Utils.Static.Security
{
    public static class RijndaelSecurity
    {
        /// <summary>
        /// Key must be a valid Rijndael key length (16, 24 or 32 bytes) and IV must be 16 bytes, or
        /// setting them throws.
        /// </summary>
        public static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
            // Create a MemoryStream that is going to write the new encrypted bytes  to memory
            var ms = new MemoryStream();

            // Create variables to help with read and write.
            var alg = Rijndael.Create(); //Rijndael
            alg.Padding = PaddingMode.PKCS7;
            alg.Key = Key;
            alg.IV = IV;

            // Create the write stream that will write encrypted bytes
            var cs2 = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
            cs2.Write(clearData, 0, clearData.Length);
            // Closing the CryptoStream flushes the last padded block into ms; reading ms before
            // this would miss it.
            cs2.Close();

            // Now get the encrypted byte array from the memory stream
            var encryptedData = ms.ToArray();
            return encryptedData;
        }
        public static string Encrypt(string clearText, string Password)
        {
            var clearBytes = Encoding.Unicode.GetBytes(clearText);
            var pdb = new PasswordDeriveBytes(Password, Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"));
            // GetBytes is called twice on the same deriver, so the key is the first 32 derived
            // bytes and the IV the following 16; Decrypt repeats the same two calls in the same
            // order.
            var encryptedData = Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));
            return Convert.ToBase64String(encryptedData);
        }
        public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
            // Create a MemoryStream that is going to accept the decrypted bytes
            var ms = new MemoryStream();

            // Create variables to help with read and write.
            var alg = Rijndael.Create();  //Rijndael
            alg.Padding = PaddingMode.PKCS7;
            alg.Key = Key;
            alg.IV = IV;

            // Create the write stream that will accept the decrypted bytes
            var cs2 = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);
            cs2.Write(cipherData, 0, cipherData.Length);
            // FlushFinalBlock strips the PKCS7 padding and throws a CryptographicException when
            // the key, IV or data do not match.
            cs2.FlushFinalBlock();
            cs2.Close();

            // Now get the decrypted data from the MemoryStream.
            //Some people make a mistake of using GetBuffer() here, which is not the right way.
            var decryptedData = ms.ToArray();
            return decryptedData;
        }
        /// <summary>
        /// Reverses the string Encrypt: Base64 decode, the same password-derived key and IV, then
        /// UTF-16 decode; a wrong password normally surfaces as a CryptographicException from the
        /// padding check.
        /// </summary>
        public static string Decrypt(string cipherText, string Password)
        {
            var cipherBytes = Convert.FromBase64String(cipherText);
            var pdb = new PasswordDeriveBytes(Password, Encoding.UTF8.GetBytes("SALT_PLACEHOLDER"));
            var decryptedData = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));
            return Encoding.Unicode.GetString(decryptedData);
        }
    }
}
