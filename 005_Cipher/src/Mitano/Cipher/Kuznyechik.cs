using System;

namespace Mitano.Cipher
{

/// <summary>
/// Kuznyechik block cipher (GOST R 34.12-2015), block size 16 bytes, key length 32 bytes.
/// Byte 0 of a block or key is the most significant one, as in the standard's vectors
/// </summary>
public class Kuznyechik: ICipherAlgorithm
{
    public string Name
    {
        get { return "Kuznyechik"; }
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
    /// Expand the key into 10 round keys
    /// </summary>
    /// <param name="key">Key data</param>
    public void SetKey(byte[] key)
    {
        byte[] k1 = new byte[16];
        byte[] k2 = new byte[16];
        Array.Copy(key, 0, k1, 0, 16);
        Array.Copy(key, 16, k2, 0, 16);
        _roundKeys[0] = k1;
        _roundKeys[1] = k2;
        for (int i = 0; i < 4; i++)
        {
            for (int j = 1; j <= 8; j++)
            {
                // Feistel round F[C]: (k1, k2) -> (LSX[C](k1) ^ k2, k1)
                byte[] c = new byte[16];
                c[15] = (byte)(8 * i + j);
                L(c);
                byte[] t = Xor(k1, c);
                S(t);
                L(t);
                k2 = Xor(t, k2);
                byte[] swap = k1;
                k1 = k2;
                k2 = swap;
            }
            _roundKeys[2 * i + 2] = k1;
            _roundKeys[2 * i + 3] = k2;
        }
    }

    /// <summary>
    /// Encrypt one block: 9 rounds X, S, L and the last key
    /// </summary>
    /// <param name="block">Input block</param>
    /// <returns>Encrypted block</returns>
    public byte[] Encrypt(byte[] block)
    {
        byte[] a = Xor(block, _roundKeys[0]);
        for (int i = 1; i < 10; i++)
        {
            S(a);
            L(a);
            a = Xor(a, _roundKeys[i]);
        }
        return a;
    }

    private static byte[] Xor(byte[] a, byte[] b)
    {
        byte[] res = new byte[16];
        for (int i = 0; i < 16; i++) res[i] = (byte)(a[i] ^ b[i]);
        return res;
    }

    private static void S(byte[] a)
    {
        for (int i = 0; i < 16; i++) a[i] = Pi[a[i]];
    }

    /// <summary>
    /// Linear transform L: 16 times R (shift by one byte, the linear function l into byte 0)
    /// </summary>
    private static void L(byte[] a)
    {
        for (int r = 0; r < 16; r++)
        {
            byte l = 0;
            for (int i = 0; i < 16; i++) l ^= Mul(a[i], LCoefficients[i]);
            Array.Copy(a, 0, a, 1, 15);
            a[0] = l;
        }
    }

    /// <summary>
    /// Multiplication in GF(2^8) modulo x^8 + x^7 + x^6 + x + 1
    /// </summary>
    private static byte Mul(byte a, byte b)
    {
        int res = 0;
        int x = a;
        for (; b != 0; b >>= 1)
        {
            if ((b & 1) != 0) res ^= x;
            x <<= 1;
            if ((x & 0x100) != 0) x ^= 0x1C3;
        }
        return (byte)res;
    }

    private static readonly byte[] LCoefficients =
    {
        148, 32, 133, 16, 194, 192, 1, 251, 1, 192, 194, 16, 133, 32, 148, 1
    };

    private static readonly byte[] Pi =
    {
        252, 238, 221, 17, 207, 110, 49, 22, 251, 196, 250, 218, 35, 197, 4, 77,
        233, 119, 240, 219, 147, 46, 153, 186, 23, 54, 241, 187, 20, 205, 95, 193,
        249, 24, 101, 90, 226, 92, 239, 33, 129, 28, 60, 66, 139, 1, 142, 79,
        5, 132, 2, 174, 227, 106, 143, 160, 6, 11, 237, 152, 127, 212, 211, 31,
        235, 52, 44, 81, 234, 200, 72, 171, 242, 42, 104, 162, 253, 58, 206, 204,
        181, 112, 14, 86, 8, 12, 118, 18, 191, 114, 19, 71, 156, 183, 93, 135,
        21, 161, 150, 41, 16, 123, 154, 199, 243, 145, 120, 111, 157, 158, 178, 177,
        50, 117, 25, 61, 255, 53, 138, 126, 109, 84, 198, 128, 195, 189, 13, 87,
        223, 245, 36, 169, 62, 168, 67, 201, 215, 121, 214, 246, 124, 34, 185, 3,
        224, 15, 236, 222, 122, 148, 176, 188, 220, 232, 40, 80, 78, 51, 10, 74,
        167, 151, 96, 115, 30, 0, 98, 68, 26, 184, 56, 130, 100, 159, 38, 65,
        173, 69, 70, 146, 39, 94, 85, 47, 140, 163, 165, 125, 105, 213, 149, 59,
        7, 88, 179, 64, 134, 172, 29, 247, 48, 55, 107, 228, 136, 217, 231, 137,
        225, 27, 131, 73, 76, 63, 248, 254, 141, 83, 170, 144, 202, 216, 133, 97,
        32, 113, 103, 164, 45, 43, 9, 91, 203, 155, 37, 208, 190, 229, 108, 82,
        89, 166, 116, 210, 230, 244, 180, 192, 209, 102, 175, 194, 57, 75, 99, 182
    };

    private readonly byte[][] _roundKeys = new byte[10][];
}

}
