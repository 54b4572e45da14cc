namespace Mitano.Cipher
{

/// <summary>
/// Block cipher algorithm. Only the forward (encryption) transform is needed: CFB mode chaining is only used
/// </summary>
public interface ICipherAlgorithm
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
    /// Cipher block size in bytes
    /// </summary>
    int BlockSize { get; }

    /// <summary>
    /// Set encryption key
    /// </summary>
    /// <param name="key">Key data</param>
    void SetKey(byte[] key);

    /// <summary>
    /// Encrypt one block
    /// </summary>
    /// <param name="block">Input block</param>
    /// <returns>Encrypted block (new buffer)</returns>
    byte[] Encrypt(byte[] block);
}

}
