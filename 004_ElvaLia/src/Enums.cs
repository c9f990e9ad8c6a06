using System;
using System.Security.Cryptography;

namespace ElvaLia
{
	/// <summary>
	/// Enum for the 2 buffer sizes (1KB and 1MB)
	/// </summary>
	public enum BufferSize
	{
		Small = 1024,
		/// <summary>
		/// 1048576 is 1024 * 1024 bytes, so Large equals 1024 Small buffers.
		/// </summary>
		Large = 1048576
	}

	/// <summary>
	/// Specifies the type of Event to fire
	/// </summary>
	public enum EventOperation
	{
		Encode = 0,
		Decode = 1,
		CRC32 = 3
	}
}
