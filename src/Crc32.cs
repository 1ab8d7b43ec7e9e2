/*
 * Standard CRC-32 (reflected polynomial 0xEDB88320, initial value and final XOR 0xFFFFFFFF) as a
 * HashAlgorithm, so CommonEvent.CommonEvent2CRC can call ComputeHash. The 4-byte hash is given
 * most significant byte first: "123456789" hashes to cb f4 39 26.
 */
using System;
using System.Security.Cryptography;

namespace RMGSync
{
    public class Crc32 : HashAlgorithm
    {
        private const uint kPolynomial = 0xEDB88320;
        private static readonly uint[] table = BuildTable();
        private uint m_crc;

        public Crc32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        public override void Initialize()
        {
            m_crc = 0xFFFFFFFF;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                m_crc = (m_crc >> 8) ^ table[(m_crc ^ array[i]) & 0xFF];
            }
        }

        protected override byte[] HashFinal()
        {
            uint crc = m_crc ^ 0xFFFFFFFF;
            return new byte[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
        }

        private static uint[] BuildTable()
        {
            uint[] result = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint entry = i;
                for (int j = 0; j < 8; j++)
                {
                    entry = ((entry & 1) != 0) ? (entry >> 1) ^ kPolynomial : entry >> 1;
                }
                result[i] = entry;
            }
            return result;
        }
    }
}
