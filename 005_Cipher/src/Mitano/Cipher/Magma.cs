namespace Mitano.Cipher
{

/// <summary>
/// Magma block cipher (GOST R 34.12-2015), block size 8 bytes, key length 32 bytes, the standard's S-boxes
/// (id-tc26-gost-28147-param-Z). Byte 0 of a block or key is the most significant one, as in the standard's vectors
/// </summary>
public class Magma: ICipherAlgorithm
{
    public string Name
    {
        get { return "Magma"; }
    }

    public int KeyLength
    {
        get { return 32; }
    }

    public int BlockSize
    {
        get { return 8; }
    }

    /// <summary>
    /// Split the key into 8 words K1..K8
    /// </summary>
    /// <param name="key">Key data</param>
    public void SetKey(byte[] key)
    {
        for (int i = 0; i < 8; i++) _keys[i] = ToUInt(key, 4 * i);
    }

    /// <summary>
    /// Encrypt one block: 32 Feistel rounds with keys K1..K8 three times, then K8..K1
    /// </summary>
    /// <param name="block">Input block</param>
    /// <returns>Encrypted block</returns>
    public byte[] Encrypt(byte[] block)
    {
        uint a1 = ToUInt(block, 0);
        uint a0 = ToUInt(block, 4);
        for (int i = 0; i < 32; i++)
        {
            uint k = i < 24 ? _keys[i % 8] : _keys[31 - i];
            uint t = a1 ^ G(a0 + k);
            a1 = a0;
            a0 = t;
        }
        // the last round does not swap the halves
        byte[] res = new byte[8];
        FromUInt(a0, res, 0);
        FromUInt(a1, res, 4);
        return res;
    }

    /// <summary>
    /// Round function g: S-boxes on the nibbles (pi0 on the lowest one), then rotation left by 11
    /// </summary>
    private static uint G(uint a)
    {
        uint res = 0;
        for (int i = 7; i >= 0; i--) res = (res << 4) | Pi[i, (a >> (4 * i)) & 0xF];
        return (res << 11) | (res >> 21);
    }

    private static uint ToUInt(byte[] data, int offset)
    {
        return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
    }

    private static void FromUInt(uint value, byte[] data, int offset)
    {
        data[offset] = (byte)(value >> 24);
        data[offset + 1] = (byte)(value >> 16);
        data[offset + 2] = (byte)(value >> 8);
        data[offset + 3] = (byte)value;
    }

    private static readonly byte[,] Pi =
    {
        { 12, 4, 6, 2, 10, 5, 11, 9, 14, 8, 13, 7, 0, 3, 15, 1 },
        { 6, 8, 2, 3, 9, 10, 5, 12, 1, 14, 4, 7, 11, 13, 0, 15 },
        { 11, 3, 5, 8, 2, 15, 10, 13, 14, 1, 7, 4, 12, 9, 6, 0 },
        { 12, 8, 2, 1, 13, 4, 15, 6, 7, 0, 10, 5, 3, 14, 9, 11 },
        { 7, 15, 5, 10, 8, 1, 6, 13, 0, 9, 3, 14, 11, 4, 2, 12 },
        { 5, 13, 15, 6, 9, 2, 12, 10, 11, 7, 8, 1, 4, 3, 14, 0 },
        { 8, 14, 2, 5, 6, 9, 1, 12, 15, 4, 11, 0, 13, 10, 3, 7 },
        { 1, 7, 14, 13, 0, 5, 8, 3, 4, 15, 10, 6, 9, 12, 11, 2 }
    };

    private readonly uint[] _keys = new uint[8];
}

}
