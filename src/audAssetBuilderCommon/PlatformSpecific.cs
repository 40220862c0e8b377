/*
 * Converts 32- and 16-bit values to a target platform's byte order. Both FixEndian overloads ask
 * IsBigEndian, which matches the platform name case-insensitively against four big-endian names,
 * and reverse the bytes only on a match; any other name returns the value unchanged.
 */
using System;

namespace audAssetBuilderCommon
{
    public static class PlatformSpecific
    {
        /// <summary>
        /// PS3 and Xbox 360 are big-endian; every other platform keeps the little-endian order.
        /// Names are compared case-insensitively.
        /// </summary>
        static bool IsBigEndian(string platform)
        {
            foreach(string bigEndianPlatform in new string[] { "PS3", "Xbox 360", "X360", "XBOX360" })
            {
                if(String.Compare(platform, bigEndianPlatform, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static uint FixEndian(uint value, string platform)
        {
            if(!IsBigEndian(platform))
            {
                return value;
            }
            // Reverses all four bytes, so 0x12345678 becomes 0x78563412.
            return (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24);
        }

        public static ushort FixEndian(ushort value, string platform)
        {
            if(!IsBigEndian(platform))
            {
                return value;
            }
            // Swaps the two bytes: 0x1234 becomes 0x3412.
            return (ushort)((value >> 8) | (value << 8));
        }
    }
}
