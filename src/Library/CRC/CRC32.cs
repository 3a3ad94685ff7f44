using System;
using System.Text;

namespace Library
{
	/// <summary>
	/// 32-bit cyclic redundancy check, CRC-32 (reflected polynomial 0xEDB88320, start and final xor 0xFFFFFFFF)
	/// </summary>
	public class CRC32
	{
		private uint reg;

		/// <summary>
		/// Checksum, after Stop
		/// </summary>
		public long CRC;

		/// <summary>
		/// Begin a checksum
		/// </summary>
		public void Start()
		{
			reg = 0xFFFFFFFF;
			CRC = 0;
		}

		/// <summary>
		/// Add the UTF-8 bytes of a text to the checksum
		/// </summary>
		/// <param name="t">Text</param>
		public void DoText(string t)
		{
			foreach (byte b in new UTF8Encoding().GetBytes(t)) {
				reg ^= b;
				for (int i = 0; i < 8; i++)
					reg = ((reg & 1) != 0) ? ((reg >> 1) ^ 0xEDB88320) : (reg >> 1);
			}
		}

		/// <summary>
		/// End the checksum
		/// </summary>
		public void Stop()
		{
			CRC = reg ^ 0xFFFFFFFF;
		}
	}
}
