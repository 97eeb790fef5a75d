using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace DecrypterComponents
{
    public static class Crypto
    {
        /// <summary>
        /// XORs the data from dataOffset with the key from keyOffset, the key repeating when it is
        /// shorter. The result is as long as the data; bytes before dataOffset are copied as they are.
        /// </summary>
        public static byte[] Xor(byte[] data, byte[] key, int dataOffset, int keyOffset)
        {
            byte[] result = (byte[])data.Clone();
            for (int i = dataOffset; i < data.Length; i++)
            {
                result[i] ^= key[(keyOffset + i - dataOffset) % key.Length];
            }
            return result;
        }

        /// <summary>
        /// Salsa20 with 20 rounds, a 32-byte key and an 8-byte nonce, for use with CryptoStream.
        /// </summary>
        public class Salsa20CryptoServiceProvider : IDisposable
        {
            public ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
            {
                return new Salsa20Transform(key, iv);
            }

            public void Dispose()
            {
                // Each transform holds its own cipher state; the provider holds nothing.
            }
        }

        /// <summary>
        /// A stream cipher transforms any number of bytes, so the block size is one byte and
        /// the cipher state carries over between calls.
        /// </summary>
        private class Salsa20Transform : ICryptoTransform
        {
            private readonly Salsa20Engine engine = new Salsa20Engine();

            public Salsa20Transform(byte[] key, byte[] iv)
            {
                engine.Init(false, new ParametersWithIV(new KeyParameter(key), iv));
            }

            public int InputBlockSize => 1;
            public int OutputBlockSize => 1;
            public bool CanTransformMultipleBlocks => true;
            public bool CanReuseTransform => false;

            public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
            {
                engine.ProcessBytes(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
                return inputCount;
            }

            public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
            {
                byte[] output = new byte[inputCount];
                engine.ProcessBytes(inputBuffer, inputOffset, inputCount, output, 0);
                return output;
            }

            public void Dispose()
            {
            }
        }
    }
}
