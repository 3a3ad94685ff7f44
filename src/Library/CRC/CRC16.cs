using System;
using System.Text;

namespace Library
{
	/// <summary>
	/// 16-bit cyclic redundancy check, CRC-16/ARC (reflected polynomial 0xA001, start 0)
	/// </summary>
	public class CRC16
	{
		private int reg;

		/// <summary>
		/// Checksum, after Stop
		/// </summary>
		public int CRC;

		/// <summary>
		/// Begin a checksum
		/// </summary>
		public void Start()
		{
			reg = 0;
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
					reg = ((reg & 1) != 0) ? ((reg >> 1) ^ 0xA001) : (reg >> 1);
			}
		}

		/// <summary>
		/// End the checksum
		/// </summary>
		public void Stop()
		{
			CRC = reg;
		}
	}
}
