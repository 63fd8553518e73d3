/*
 * Turns a hex string into bytes, two characters per byte. For example, "0A1F" gives {0x0A, 0x1F}.
 * The length must be even.
 */
using System;

namespace Common.Converters
{
    public static class StringToByteArrayConverter
    {
        public static byte[] Convert(string hex)
        {
            var length = hex.Length;
            var bytes = new byte[length/2];
            
            for (var i = 0; i < length; i += 2)
                bytes[i/2] = System.Convert.ToByte(hex.Substring(i, 2), 16);

            return bytes;
        }
    }
}
