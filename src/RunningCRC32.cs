using System;

namespace VaultLib
{
	/// <summary>
	/// Running CRC-32 (reflected polynomial 0xEDB88320): Begin, then Compute over each piece in order, then End
	/// </summary>
	public class RunningCRC32
	{
		UInt32[] Table = new UInt32[256];

		public RunningCRC32()
		{
			for (UInt32 n = 0; n < 256; n++)
			{
				UInt32 c = n;
				for (int k = 0; k < 8; k++)
					c = ((c & 1) != 0) ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				Table[n] = c;
			}
		}

		public void Begin(ref UInt32 crc)
		{
			crc = 0xFFFFFFFF;
		}

		public void Compute(Byte[] buffer, UInt64 offset, UInt64 length, ref UInt32 crc)
		{
			for (UInt64 i = offset; i < offset + length; i++)
				crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
		}

		public void End(ref UInt32 crc)
		{
			crc ^= 0xFFFFFFFF;
		}
	}
}
