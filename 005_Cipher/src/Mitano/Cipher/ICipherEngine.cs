using System.IO;

namespace Mitano.Cipher
{

/// <summary>
/// Cipher algorithm type
/// </summary>
public enum CipherAlgorithmTypes
{
    /// <summary>
    /// Kuznyechik cipher, block size 16 bytes, key length 32 bytes
    /// </summary>
    Kuznyechik = 0,

    /// <summary>
    /// Magma cipher, block length 8 bytes, key length 32 bytes
    /// </summary>
    Magma,

    /// <summary>
    /// AES cipher, block length 16 bytes, key length 32 bytes
    /// </summary>
    Aes
}

/// <summary>
/// Cipher engine interface.
/// </summary>
/// <remarks>
/// CFB mode chaining is only used in encryption/decryption procedure
/// </remarks>
public interface ICipherEngine
{
    /// <summary>
    /// Cipher name
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Key length in bytes
    /// </summary>
    int KeyLength { get; }

    /// <summary>
    /// Cipher block size
    /// </summary>
    int BlockSize { get; }

    /// <summary>
    /// Set encryption/decryption key
    /// </summary>
    /// <param name="key">Key data</param>
    void SetKey(byte[] key);

    /// <summary>
    /// Set encryption/decryption initial vector
    /// </summary>
    /// <param name="iv">IV data</param>
    void SetIv(byte[] iv);

    /// <summary>
    /// Encrypt data buffer  
    /// Data can be of any length. CFB mode chaining is only used. 
    /// </summary>
    /// <param name="data">Input data buffer</param>
    /// <returns>Output data buffer</returns>
    byte[] Encrypt(byte[] data);

    /// <summary>
    /// Encrypt data buffer
    /// Data can be of any length. CFB mode chaining is only used.
    /// </summary>
    /// <param name="data">Input data buffer</param>
    /// <param name="outputBuf">Output output buffer</param>
    /// <param name="outOffset">Offset in output buffer</param>
    void Encrypt(byte[] data, byte[] outputBuf, int outOffset);

    /// <summary>
    /// Decrypt data buffer  
    /// Data can be of any length. CFB mode chaining is only used.
    /// </summary>
    /// <param name="data">Encrypted buffer</param>
    /// <returns>Plain text buffer</returns>
    byte[] Decrypt(byte[] data);

    /// <summary>
    /// Decrypt data buffer  
    /// Data can be of any length. CFB mode chaining is only used.
    /// </summary>
    /// <param name="data">Input buffer</param>
    /// <param name="outputBuf">Output output buffer</param>
    /// <param name="outOffset">Offset in output buffer</param>
    void Decrypt(byte[] data, byte[] outputBuf, int outOffset);

    /// <summary>
    /// Decrypt input stream. CFB mode chaining is only used.
    /// </summary>
    /// <param name="sEncrypted">Input encrypted stream</param>
    /// <returns>Output decrypted stream</returns>
    Stream DecryptStream(Stream sEncrypted);


    /// <summary>
    /// Encrypt input stream. CFB mode chaining is only used.
    /// </summary>
    /// <param name="sPlainText">Input stream with data to encryption</param>
    /// <returns>Encrypted output stream</returns>
    Stream EncryptStream(Stream sPlainText);
}

}
