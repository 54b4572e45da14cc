using System;
using System.IO;
using System.Linq;
using Mitano.Cipher;
using Xunit;

namespace Configurator.Tests.Cipher
{
    public class CipherEngineTests
    {
        // GOST R 34.12-2015 appendix A (A.1 Kuznyechik, A.2 Magma); AES-256 from FIPS-197 C.3
        [Theory]
        [InlineData(CipherAlgorithmTypes.Kuznyechik, "8899aabbccddeeff0011223344556677fedcba98765432100123456789abcdef",
            "1122334455667700ffeeddccbbaa9988", "7f679d90bebc24305a468d42b9d4edcd")]
        [InlineData(CipherAlgorithmTypes.Magma, "ffeeddccbbaa99887766554433221100f0f1f2f3f4f5f6f7f8f9fafbfcfdfeff",
            "fedcba9876543210", "4ee901e5c2d8ca3d")]
        [InlineData(CipherAlgorithmTypes.Aes, "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f",
            "00112233445566778899aabbccddeeff", "8ea2b7ca516745bfeafc49904b496089")]
        public void BlockEncrypt_MatchesStandardVector(CipherAlgorithmTypes type, string key, string plain, string expected)
        {
            ICipherAlgorithm cipher = type == CipherAlgorithmTypes.Kuznyechik ? new Kuznyechik()
                : type == CipherAlgorithmTypes.Magma ? (ICipherAlgorithm)new Magma() : new AesAlgorithm();
            cipher.SetKey(Hex(key));
            Assert.Equal(expected, BitConverter.ToString(cipher.Encrypt(Hex(plain))).Replace("-", "").ToLowerInvariant());
        }

        [Theory]
        [InlineData(CipherAlgorithmTypes.Kuznyechik)]
        [InlineData(CipherAlgorithmTypes.Magma)]
        [InlineData(CipherAlgorithmTypes.Aes)]
        public void EncryptDecrypt_BuffersAndStreams_AgreeAndRoundTrip(CipherAlgorithmTypes type)
        {
            var engine = CreateEngine(type);
            byte[] data = Enumerable.Range(0, 3 * engine.BlockSize + 5).Select(i => (byte)(i * 7 + 1)).ToArray();

            byte[] encrypted = engine.Encrypt(data);
            Assert.NotEqual(data, encrypted);
            Assert.Equal(data, engine.Decrypt(encrypted));

            var output = new MemoryStream();
            using (var stream = engine.EncryptStream(output))
            {
                stream.Write(data, 0, 3);
                stream.Write(data, 3, data.Length - 3);
            }
            Assert.Equal(encrypted, output.ToArray());

            var decrypted = new MemoryStream();
            using (var stream = engine.DecryptStream(new MemoryStream(encrypted)))
            {
                stream.CopyTo(decrypted);
            }
            Assert.Equal(data, decrypted.ToArray());
        }

        [Theory]
        [InlineData(CipherAlgorithmTypes.Kuznyechik)]
        [InlineData(CipherAlgorithmTypes.Magma)]
        public void SetKey_WrongLength_IsRefused(CipherAlgorithmTypes type)
        {
            var engine = CipherEngine.Create(type);
            Assert.Throws<NotSupportedException>(() => engine.SetKey(new byte[16]));
        }

        private static ICipherEngine CreateEngine(CipherAlgorithmTypes type)
        {
            var engine = CipherEngine.Create(type);
            engine.SetKey(Enumerable.Range(0, engine.KeyLength).Select(i => (byte)(255 - i)).ToArray());
            engine.SetIv(Enumerable.Range(0, engine.BlockSize).Select(i => (byte)(i * 3)).ToArray());
            return engine;
        }

        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
        }
    }
}
