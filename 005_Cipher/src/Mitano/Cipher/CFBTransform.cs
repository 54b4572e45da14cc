using System;
using System.Security.Cryptography;

namespace Mitano.Cipher
{

/// <summary>
/// CFB mode transform (full block feedback, no padding) for crypto streams
/// </summary>
public class CFBTransform: ICryptoTransform
{
    /// <summary>
    /// Create CFB transform
    /// </summary>
    /// <param name="key">Encryption key</param>
    /// <param name="iv">Initial vector</param>
    /// <param name="encrypt">Is it encryption</param>
    /// <param name="cipher">Block cipher</param>
    public CFBTransform(byte[] key, byte[] iv, bool encrypt, ICipherAlgorithm cipher)
    {
        _cipher = cipher;
        _cipher.SetKey(key);
        _encrypt = encrypt;
        _register = new byte[cipher.BlockSize];
        Array.Copy(iv, _register, _register.Length);
    }

    public int InputBlockSize
    {
        get { return _cipher.BlockSize; }
    }

    public int OutputBlockSize
    {
        get { return _cipher.BlockSize; }
    }

    public bool CanTransformMultipleBlocks
    {
        get { return true; }
    }

    public bool CanReuseTransform
    {
        get { return false; }
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        for (int i = 0; i < inputCount; i++)
        {
            if (_position == 0) _gamma = _cipher.Encrypt(_register);
            byte input = inputBuffer[inputOffset + i];
            byte output = (byte)(input ^ _gamma[_position]);
            outputBuffer[outputOffset + i] = output;
            _register[_position] = _encrypt ? output : input;
            _position = (_position + 1) % _register.Length;
        }
        return inputCount;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        byte[] res = new byte[inputCount];
        TransformBlock(inputBuffer, inputOffset, inputCount, res, 0);
        return res;
    }

    public void Dispose()
    {
    }

    private readonly ICipherAlgorithm _cipher;
    private readonly bool _encrypt;
    private readonly byte[] _register;
    private byte[] _gamma;
    private int _position;
}

}
