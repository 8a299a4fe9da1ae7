using System;
using Koercitimeter.Adapter;
using Koercitimeter.Common;
using System.IO;

namespace Koercitimeter.Model
{
	/// <summary>
	/// Holds the firmware image in memory and serves it as 16-byte parts, 16 parts to each 256-byte
	/// block.
	/// </summary>
	public class CFirmwareBuffer
	{
		private byte[] _firmwareData = null;

		public void readFirmwareFile(string fileName)
		{
			if (String.IsNullOrWhiteSpace(fileName))
				return;

			if (!File.Exists(fileName))
				return;

			// A blank or missing file name leaves any image loaded before unchanged.
			_firmwareData = File.ReadAllBytes(fileName);
		}

		public UInt32 getSize()
		{
			if (_firmwareData == null)
				return 0;

			return (UInt32)_firmwareData.Length;
		}

		public UInt32 getCrc()
		{
			return CMessageHelper.getCRC32(_firmwareData);
		}

		/// <summary>
		/// Always returns 16 bytes; past the end of the image the bytes stay zero, and with no
		/// image the result is all zeros.
		/// </summary>
		public byte[] getFirmwareData(int blockNumber, int partNumber)
		{
			byte[] result = new byte[16];

			if (_firmwareData == null)
				return result;

			// Block 2, part 3 starts at byte 2*256 + 3*16 = 560.
			int index = blockNumber * 256 + partNumber * 16;

			for (int i = 0; i < 16; ++i )
			{
				if(index < _firmwareData.Length)
					result[i] = _firmwareData[index];

				++index;
			}

			return result;
		}
	}
}
