using System;
using System.IO;
using System.Security.Cryptography;

namespace Mitano.Cipher
{

public class CipherEngine: ICipherEngine
{
    /// <summary>
    /// Create cipher engine by type
    /// </summary>
    /// <param name="type">Cipher type: Kuznyechik, Magma or Aes</param>
    /// <returns>Cipher engine</returns>
    public static ICipherEngine Create(CipherAlgorithmTypes type)
    {
        switch (type)
        {
        case CipherAlgorithmTypes.Kuznyechik:
            return new CipherEngine(new Kuznyechik());
        case CipherAlgorithmTypes.Magma:
            return new CipherEngine(new Magma());
        case CipherAlgorithmTypes.Aes:
            return new CipherEngine(new AesAlgorithm());
        default:
            throw new ArgumentOutOfRangeException("type", type, null);
        }
    }

    protected CipherEngine(ICipherAlgorithm cipher)
    {
        _cipher = cipher;
    }

    /// <summary>
    /// Cipher name
    /// </summary>
    public string Name
    {
        get { return _cipher.Name; }
    }

    /// <summary>
    /// Key length in bytes
    /// </summary>
    public int KeyLength
    {
        get { return _cipher.KeyLength; }
    }

    /// <summary>
    /// Cipher block size
    /// </summary>
    public int BlockSize
    {
        get { return _cipher.BlockSize; }
    }

    /// <summary>
    /// Set encryption/decryption key
    /// </summary>
    /// <param name="key">Key data</param>
    /// <exception cref="NotSupportedException">If key length is wrong</exception>
    public void SetKey(byte[] key)
    {
        if (key.Length != _cipher.KeyLength) throw new NotSupportedException("cipher key length");
        _cipher.SetKey(key);
        _key = new byte[key.Length];
        Array.Copy(key, _key, key.Length);
    }

    /// <summary>
    /// Set encryption/decryption initial vector
    /// </summary>
    /// <param name="iv">IV data</param>
    /// <exception cref="NotSupportedException">If IV length is wrong</exception>
    public void SetIv(byte[] iv)
    {
        if (iv.Length != _cipher.BlockSize) throw new NotSupportedException("iv length");
        _iv = new byte[iv.Length];
        Array.Copy(iv, _iv, iv.Length);
    }

    /// <summary>
    /// Decrypt input stream. CFB mode chaining is only used. Padding is not used (used all bytes)
    /// </summary>
    /// <param name="sEncrypted">Input encrypted stream</param>
    /// <returns>Output decrypted stream</returns>
    public Stream DecryptStream(Stream sEncrypted)
    {
        return CreateStream(sEncrypted, false, _key, _iv);
    }

    /// <summary>
    /// Encrypt input stream. CFB mode chaining is only used. Padding is not used (used all bytes)
    /// </summary>
    /// <param name="sPlainText">Input stream with data to encryption</param>
    /// <returns>Encrypted output stream</returns>
    public Stream EncryptStream(Stream sPlainText)
    {
        return CreateStream(sPlainText, true, _key, _iv);
    }

    /// <summary>
    /// Create internal encryption/decryption data stream
    /// </summary>
    /// <param name="sInput">Input stream</param>
    /// <param name="bEncrypt">Is it encryption</param>
    /// <param name="pbKey">Encryption key</param>
    /// <param name="pbIv">Initial vector</param>
    /// <returns>Output data stream</returns>
    private Stream CreateStream(Stream sInput, bool bEncrypt, byte[] pbKey, byte[] pbIv)
    {
        ICryptoTransform encryptor = new CFBTransform(pbKey, pbIv, bEncrypt, _cipher);
        return new CryptoStream(sInput, encryptor, bEncrypt ? CryptoStreamMode.Write : CryptoStreamMode.Read);
    }

    /// <summary>
    /// Encrypt data buffer  
    /// Data can be of any length. CFB mode chaining is only used. 
    /// </summary>
    /// <param name="data">Input data buffer</param>
    /// <returns>Output data buffer</returns>
    public byte[] Encrypt(byte[] data)
    {
        byte[] encrypted = new byte[data.Length];
        Transform(data, encrypted, 0, true, _iv);
        return encrypted;
    }

    /// <summary>
    /// Encrypt data buffer
    /// Data can be of any length. CFB mode chaining is only used. Padding is not used (used all bytes)
    /// </summary>
    /// <param name="data">Input data buffer</param>
    /// <param name="outputBuf">Output output buffer</param>
    /// <param name="outOffset">Offset in output buffer</param>
    public void Encrypt(byte[] data, byte[] outputBuf, int outOffset)
    {
        byte[] encrypted = outputBuf ?? new byte[data.Length];
        Transform(data, encrypted, outOffset, true, _iv);
    }

    /// <summary>
    /// Decrypt data buffer  
    /// Data can be of any length. CFB mode chaining is only used. Padding is not used (used all bytes)
    /// </summary>
    /// <param name="data">Encrypted buffer</param>
    /// <returns>Plain text buffer</returns>
    public byte[] Decrypt(byte[] data)
    {
        byte[] decrypted = new byte[data.Length];
        Transform(data, decrypted, 0, false, _iv);
        return decrypted;
    }

    /// <summary>
    /// Decrypt data buffer (CFB mode)  
    /// Data can be of any length. CFB mode chaining is only used. Padding is not used (used all bytes)
    /// </summary>
    /// <param name="data">Input buffer</param>
    /// <param name="outputBuf">Output output buffer</param>
    /// <param name="outOffset">Offset in output buffer</param>
    public void Decrypt(byte[] data, byte[] outputBuf, int outOffset)
    {
        byte[] decrypted = outputBuf ?? new byte[data.Length];
        Transform(data, decrypted, outOffset, false, _iv);
    }

    /// <summary>
    /// CFB mode encryption 
    /// </summary>
    /// <param name="inputBuffer">Input buffer</param>
    /// <param name="outputBuffer">Output buffer</param>
    /// <param name="outOffset">Offset in output buffer</param>
    /// <param name="enc">Is it encryption</param>
    /// <param name="iv">Initial vector</param>
    private void Transform(byte[] inputBuffer,  byte[] outputBuffer, int outOffset, bool enc, byte[] iv)
    {
        byte[] register = new byte[_cipher.BlockSize];
        Array.Copy(iv, register, register.Length);
        int blocksCount = inputBuffer.Length / _cipher.BlockSize;
        int lastBlockLen = inputBuffer.Length % _cipher.BlockSize;
        byte[] res;
        for (int i = 0; i < blocksCount; i++)
        {
            res = _cipher.Encrypt(register);
            long ptr = i*_cipher.BlockSize;
            for (int j = 0; j < _cipher.BlockSize; j++)
            {
                outputBuffer[ptr + outOffset] = (byte)(inputBuffer[ptr] ^ res[j]);
                register[j] = enc ? outputBuffer[ptr + outOffset] : inputBuffer[ptr];
                ++ptr;
            }
        }
        if (lastBlockLen > 0)
        {
            res = _cipher.Encrypt(register);
            long ptr = inputBuffer.Length - lastBlockLen;
            for (int j = 0; j < lastBlockLen; j++)
            {
                outputBuffer[ptr + outOffset] = (byte)(inputBuffer[ptr] ^ res[j]);
                register[j] = enc ? outputBuffer[ptr + outOffset] : inputBuffer[ptr];
                ++ptr;
            }
        }
    }


    private readonly ICipherAlgorithm _cipher;
    private byte[] _key;
    private byte[] _iv;
}

}
