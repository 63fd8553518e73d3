using System;
using System.IO.Hashing;
using System.Security.Cryptography;

namespace Common.Services
{
    /// <summary>
    /// The standard CRC-32 as a HashAlgorithm. The hash is the checksum's four bytes in big-endian
    /// order, so reversing them and reading a little-endian uint gives the checksum's value.
    /// </summary>
    public class Crc32ChecksumCalculationService : HashAlgorithm
    {
        private readonly Crc32 crc32 = new();

        public Crc32ChecksumCalculationService()
        {
            HashSizeValue = 32;
        }

        public override void Initialize()
        {
            crc32.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            crc32.Append(new ReadOnlySpan<byte>(array, ibStart, cbSize));
        }

        protected override byte[] HashFinal()
        {
            // Crc32 hands its bytes out little-endian.
            byte[] hash = crc32.GetCurrentHash();
            Array.Reverse(hash);
            return hash;
        }
    }
}
