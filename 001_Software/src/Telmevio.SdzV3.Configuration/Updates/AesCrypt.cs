using System.IO;
using System.Security.Cryptography;

namespace Telmevio.SdzV3.Configuration.Updates
{
    /// <summary>
    /// Encrypts and decrypts strings with Rijndael. When a caller omits the key or IV, these fields
    /// are used, so both directions agree only if they use the same pair.
    /// </summary>
    public static class AesCrypt
    {
        // Parametrs to Encrypt and Decrypt file
        private static byte[] _key = new byte[32];
        private static byte[] _iv = new byte[16];

        /// <summary>
        /// Null or empty text returns an empty array, not ciphertext.
        /// </summary>
        public static byte[] EncryptStringToBytes(string plainText, byte[] key = null, byte[] iv = null)
        {

            // Check arguments.
            if (plainText == null || plainText.Length <= 0)
                return new byte[0];
            if (key == null)
                key = _key;
            if (iv == null)
                iv = _iv;
            byte[] encrypted = null;

            // Create an Rijndael object
            // with the specified key and IV.
            using (Rijndael rijAlg = Rijndael.Create())
            {
                // The key must be 16, 24 or 32 bytes and the IV 16 bytes. Any other length throws
                // CryptographicException when assigned.
                rijAlg.Key = key;
                rijAlg.IV = iv;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // Disposal order matters: the StreamWriter flushes its text into the
                    // CryptoStream, and disposing the CryptoStream writes the final padded block.
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                    }
                    // ToArray must run after both inner using blocks close, or the last block is
                    // missing. With padding, 5 bytes of text give 16 bytes of ciphertext, and 16
                    // bytes give 32.
                    encrypted = msEncrypt.ToArray();
                }
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// A null or empty array throws ArgumentNullException. A wrong key or IV, or truncated
        /// input, usually surfaces as CryptographicException from ReadToEnd.
        /// </summary>
        public static string DecryptStringFromBytes(byte[] cipherText, byte[] key = null, byte[] iv = null)
        {

            // Check arguments.
            if (cipherText == null || cipherText.Length == 0)
                throw new System.ArgumentNullException("cipherText");

            if (key == null)
                key = _key;
            if (iv == null)
                iv = _iv;
            string plaintext = null;

            // Create an Rijndael object
            // with the specified key and IV.
            using (Rijndael rijAlg = Rijndael.Create())
            {
                rijAlg.Key = key;
                rijAlg.IV = iv;

                // Create a decrytor to perform the stream transform.
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // Detects a byte order mark if present and otherwise reads UTF-8, matching
                        // StreamWriter's default encoding.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {

                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plaintext;
        }
    }
}
