using System.Security.Cryptography;

namespace Mitano.Cipher
{

/// <summary>
/// AES block cipher, block size 16 bytes, key length 32 bytes. The block work is done by the framework's AES (ECB, no padding)
/// </summary>
public class AesAlgorithm: ICipherAlgorithm
{
    public string Name
    {
        get { return "AES"; }
    }

    public int KeyLength
    {
        get { return 32; }
    }

    public int BlockSize
    {
        get { return 16; }
    }

    /// <summary>
    /// Set encryption key
    /// </summary>
    /// <param name="key">Key data</param>
    public void SetKey(byte[] key)
    {
        using (var aes = Aes.Create())
        {
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = key;
            _encryptor = aes.CreateEncryptor();
        }
    }

    /// <summary>
    /// Encrypt one block
    /// </summary>
    /// <param name="block">Input block</param>
    /// <returns>Encrypted block</returns>
    public byte[] Encrypt(byte[] block)
    {
        byte[] res = new byte[16];
        _encryptor.TransformBlock(block, 0, 16, res, 0);
        return res;
    }

    private ICryptoTransform _encryptor;
}

}
