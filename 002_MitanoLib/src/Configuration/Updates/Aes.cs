/*
 * Encrypts a string to bytes and back with the framework's Rijndael class, using the caller's key
 * and IV or the class's default arrays when either is null. Text passes through a StreamWriter or
 * StreamReader over a CryptoStream over a MemoryStream, so the two methods round-trip only with
 * the same key and IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Telmevio.Mitano.Configuration.Updates
{
    public static class AesCrypt
    {
        /// <summary>
        /// Default 32-byte key, so a call without a key uses a 256-bit key size.
        /// </summary>
        private static byte[] _Key = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        /// <summary>
        /// Default 16-byte IV, matching Rijndael's default 128-bit block.
        /// </summary>
        private static byte[] _IV = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        public static byte[] EncryptStringToBytes(string plainText, byte[] Key = null, byte[] IV = null)
        {

            // Null or empty text returns an empty array instead of any ciphertext.
            if (plainText == null || plainText.Length <= 0)
                return new byte[0]; 

            if(Key == null)
                Key = _Key;
            if (IV == null)
                IV = _IV;
                
            byte[] encrypted = null;

            using (Rijndael rijAlg = Rijndael.Create())
            {
                rijAlg.Key = Key;
                rijAlg.IV = IV;

                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);
                
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // The writer uses UTF-8, and disposing it flushes the text so the
                        // CryptoStream can write the final padded block before the buffer is read.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }
                    encrypted = msEncrypt.ToArray();
                }
            }


            return encrypted;
        }

        public static string DecryptStringFromBytes(byte[] cipherText, byte[] Key = null, byte[] IV = null)
        {
            // An empty array is rejected, so the empty result that EncryptStringToBytes gives for
            // empty text can't be passed back here.
            if (cipherText == null || cipherText.Length <= 0)
                throw new ArgumentNullException("cipherText");

            if (Key == null)
                Key = _Key;
            if (IV == null)
                IV = _IV;
            
            string plaintext = null;

            using (Rijndael rGijndael = Rijndael.Create())
            {
                rGijndael.Key = Key;
                rGijndael.IV = IV;

                ICryptoTransform decryptor = rGijndael.CreateDecryptor(rGijndael.Key, rGijndael.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return plaintext;            
        }
    }
}
