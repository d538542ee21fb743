using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace Galnevan
{
	// Fills the buffer with the per-sector pattern of one run: each sector
	// starts with its LBA and the run's seed, the rest is noise derived from both.
	public static class Pattern
	{
		/// <summary>
		/// n is taken in whole sectors of sec bytes.
		/// </summary>
		public static void Fill(byte[] b, int n, long lba0, uint sec, ulong seed)
		{
			for (int o = 0; o < n; o += (int)sec)
			{
				ulong lba = (ulong)(lba0 + o / sec);
				Put(b, o, lba); Put(b, o + 8, seed);
				ulong x = (lba * 0x9E3779B97F4A7C15UL) ^ seed;  // rest of sector: deterministic noise
				// Noise fills from byte 16 up to the final 8 bytes of the sector.
				for (int i = 16; i < (int)(sec - 8); i += 8)
				{
					x ^= x << 13; x ^= x >> 7; x ^= x << 17;
					Put(b, o + i, x);
				}
				Put(b, o + (int)sec - 8, 0UL); // last 8 bytes zero: no sector ends in 55AA
			}
		}

		static void Put(byte[] b, int i, ulong v)
		{
			for (int k = 0; k < 8; k++) b[i + k] = (byte)(v >> (8 * k));
		}
	}
}
