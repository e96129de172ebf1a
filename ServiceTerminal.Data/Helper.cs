using System;

namespace ServiceTerminal.Data
{
    public static class Helper
    {
        /// <summary>
        /// The 32-bit signed value of a high and a low word.
        /// </summary>
        public static int convertUshortsToInt32(ushort high, ushort low)
        {
            return (int)(((uint)high << 16) | low);
        }

        /// <summary>
        /// A register read as a 16-bit two's complement value.
        /// </summary>
        public static int ConvertToSignedInt(ushort value)
        {
            return (short)value;
        }
    } // class Helper
} // namespace ServiceTerminal.Data
