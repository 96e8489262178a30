using System;
namespace CommunalClass
{
    public class Calculation
    {
        /// <summary>
        /// Split Int32 into two Int16
        /// </summary>
        /// <param name="orgValue">src value</param>
        /// <param name="a">value 1</param>
        /// <param name="b">value 2</param>
        public static void I32_I16(int orgValue, out int a, out int b)
        {
            // Arithmetic shift, so a negative input gives a negative a. 0x12345678 gives a =
            // 0x1234 and b = 0x5678.
            a = orgValue >> 16;
            b = orgValue & 0xffff;
        }

        /// <summary>
        /// Combine two Int16 into Int32
        /// </summary>
        /// <param name="a">first value</param>
        /// <param name="b">second value</param>
        /// <returns>combine value</returns>
        public static int I16_I32(int a, int b)
        {
            // b must be in 0..0xFFFF. Higher or negative bits in b overwrite a's bits.
            return (a << 16) | b;
        }
    }
}
