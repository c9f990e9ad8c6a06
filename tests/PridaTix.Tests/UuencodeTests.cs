/*
 * Checks PridaTix's Uuencode.UUDecode, which writes uuencoded text to the file path it is given,
 * using ElvaLia's encoder to make the input.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PridaTix.Tests
{
	public class UuencodeTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "uudecode-" + Guid.NewGuid().ToString("N"));

		public UuencodeTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void UUDecodeWritesBlockUnderWantedName(bool withBeginAndEnd)
		{
			// The begin line names a file outside the folder: the wanted name replaces it.
			byte[] data = Enumerable.Range(0, 998).Select(i => (byte)(i * 7 % 256)).ToArray();
			// The stored name ../other.bin points outside the folder; the result must land at
			// att.bin only, with no file written one level up.
			string block = new ElvaLia.UUEncode().Encode(data, "../other.bin");
			Assert.StartsWith("begin ", block);
			if (!withBeginAndEnd)
			{
				// Drops the first (begin) line and the last line, so only the data lines reach the
				// decoder.
				string[] lines = block.Replace("\r\n", "\n").Trim('\n').Split('\n');
				block = string.Join("\r\n", lines.Skip(1).Take(lines.Length - 2));
			}
			string att = Path.Combine(dir, "att.bin");
			Uuencode.UUDecode(block, att);
			Assert.Equal(data, File.ReadAllBytes(att));
			Assert.Single(Directory.GetFiles(dir));
			Assert.False(File.Exists(Path.Combine(dir, "..", "other.bin")));
		}

		[Fact]
		public void EmptyTextOrNameWritesNothing()
		{
			// Empty text, null text and an empty target name must each return without creating a
			// file.
			Uuencode.UUDecode("", Path.Combine(dir, "att.bin"));
			Uuencode.UUDecode(null, Path.Combine(dir, "att.bin"));
			Uuencode.UUDecode("#86)C\r\n`", "");
			Assert.Empty(Directory.GetFiles(dir));
		}
	}
}
