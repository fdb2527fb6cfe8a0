/*
 * Reverses the byte order of 16-, 32- and 64-bit integers with masks and shifts, and uses the 32-
 * and 16-bit swaps to convert a Guid to and from a 16-byte layout whose first three fields are in
 * reverse order from Guid.ToByteArray().
 */
using System;

namespace FTObjects
{
	public static class Conversions
	{
		public static int SwapByteOrder(int value) 
		{
			uint i = (uint)value;
			// Working on uint keeps the shifts unsigned; 0x11223344 becomes 0x44332211.
			return (int) (((i & 0x000000FF) << 24) | ((i & 0x0000FF00) << 8) | ((i & 0x00FF0000) >> 8)  | ((i & 0xFF000000) >> 24));
		}
		public static long SwapByteOrder(long value) 
		{
			ulong i = (ulong)value;
			return (long)(((i & 0x00000000000000FF) << 56) | ((i & 0x000000000000FF00) << 40) |
				((i & 0x0000000000FF0000) << 24) | ((i & 0x00000000FF000000) << 8) |
				((i & 0x000000FF00000000) >> 8) | ((i & 0x0000FF0000000000) >> 24) |
				((i & 0x00FF000000000000) >> 40) | ((i & 0xFF00000000000000) >> 56));
		}
		public static short SwapByteOrder(short value) 
		{
            ushort i = (ushort)value;
            return (short)(((i & 0x00FF) << 8) | ((i & 0xFF00) >> 8));
		}
		/// <summary>
		/// The array needs at least 16 bytes; shorter input throws from BitConverter or the index.
		/// Only the first three fields are swapped, and bytes 8 to 15 pass through unchanged.
		/// </summary>
		public static Guid GetOracleGuid(byte[] bytes)
		{
			return new Guid(SwapByteOrder(BitConverter.ToInt32(bytes, 0)),SwapByteOrder(BitConverter.ToInt16(bytes, 4)),SwapByteOrder(BitConverter.ToInt16(bytes, 6)),
				bytes[8],bytes[9],bytes[10],bytes[11],bytes[12],bytes[13],bytes[14],bytes[15]);
		}

		/// <summary>
		/// Inverse of GetOracleGuid: it reverses bytes 0-3, 4-5 and 6-7 of ToByteArray() and copies
		/// bytes 8-15 as they are.
		/// </summary>
		public static byte[] ConvertGuidToOracle(Guid g)
		{
			byte[] arr = g.ToByteArray();
			return new byte[] {arr[3], arr[2], arr[1], arr[0], arr[5], arr[4], arr[7], arr[6], arr[8], arr[9], arr[10], arr[11], arr[12], arr[13], arr[14], arr[15]};
		}
	}
}
