/*
 * Reads 16-bit ints, 32-bit ints and strings at given offsets in a byte buffer, in the platform's
 * byte order.
 */
using Extensions;
using System;
using System.Linq;

namespace LibCalvevik
{
    public static class ByteArrayExtensions
    {
        public static int ReadInt32(this byte[] b, int offset)
        {
            return BitConverter.ToInt32(b, offset);
        }

        public static int ReadInt16(this byte[] b, int offset)
        {
            // The 16-bit value is widened with its sign kept, so the bytes FF FF give -1.
            return BitConverter.ToInt16(b, offset);
        }

        public static string ReadString(this byte[] b, int offset, int length)
        {
            // Skip and Take stop at the end of the buffer, so a range running past it yields fewer
            // bytes instead of throwing.
            return b.Skip(offset).Take(length).ToArray().TrimToNull();
        }
    }
}
