/*
 * Round-trips data through ElvaLia's UUEncode and Yenc coders. xUnit builds a new instance for
 * each test, so each test gets a fresh temp folder: the constructor makes it and Dispose deletes
 * it with everything written there. Data gives repeatable bytes. DecodeParts runs the shared Yenc
 * path: encode into parts, rewrite the first part's text, then decode all the parts back to one
 * file.
 */
using System;
using System.IO;
using System.Linq;
using ElvaLia;
using Xunit;

namespace Parts.Tests
{
	public class ElvaLiaTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "elvalia-" + Guid.NewGuid().ToString("N"));

		public ElvaLiaTests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		/// <summary>
		/// Byte i is i*7 mod range; with range 256 the first 256 bytes take every value once, and
		/// index 37 gives 259 mod 256 = 3.
		/// </summary>
		static byte[] Data(int length, int range)
		{
			return Enumerable.Range(0, length).Select(i => (byte)(i * 7 % range)).ToArray();
		}

		[Fact]
		public void UUEncodeFileRoundTrip()
		{
			// 998 = 22 lines of 45 bytes and a last line of 8: its last group holds 2 bytes.
			byte[] data = Data(998, 256);
			string src = Path.Combine(dir, "source.txt"), enc = Path.Combine(dir, "source.uue"), outDir = Path.Combine(dir, "out");
			File.WriteAllBytes(src, data);
			Directory.CreateDirectory(outDir);
			var uu = new UUEncode();
			uu.Encode(src, enc);
			// The decoded path joins outDir with the name the encoder stored, so it must come back
			// as source.txt.
			string decoded = uu.Decode(enc, outDir);
			Assert.Equal(Path.Combine(outDir, "source.txt"), decoded);
			Assert.Equal(data, File.ReadAllBytes(decoded));
		}

		[Fact]
		public void UUEncodeKeepsLeadingByteOrderMark()
		{
			// The data opens with the UTF-8 byte order mark, which a text reader would drop; the
			// decoded file must still start with those three bytes.
			byte[] data = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Data(100, 256)).ToArray();
			string enc = Path.Combine(dir, "bom.uue");
			var uu = new UUEncode();
			uu.Encode(data, "bom.bin", enc);
			Assert.Equal(data, File.ReadAllBytes(uu.Decode(enc, dir)));
		}

		[Fact]
		public void UUDecodeWithoutEndLineKeepsData()
		{
			// There is only a begin line and one data line, with no closing lines; the decoder
			// must still write the bytes it read.
			var text = new MemoryStream(System.Text.Encoding.ASCII.GetBytes("begin 644 abc.txt\r\n#86)C\r\n"));
			Assert.Equal("abc", File.ReadAllText(new UUEncode().Decode(text, dir)));
		}

		[Fact]
		public void UUDecodeRefusesNameOutsideOutputFolder()
		{
			string outDir = Path.Combine(dir, "out");
			Directory.CreateDirectory(outDir);
			// The begin line points one folder up; decoding must throw before any file appears
			// next to outDir.
			var text = new MemoryStream(System.Text.Encoding.ASCII.GetBytes("begin 644 ../evil.txt\r\n#86)C\r\n`\r\nend\r\n"));
			Assert.Throws<IOException>(() => new UUEncode().Decode(text, outDir));
			Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
		}

		Yenc.DecodedFile DecodeParts(int parts, Func<string, string> damage, byte[] data)
		{
			string src = Path.Combine(dir, "data.bin"), encDir = Path.Combine(dir, "enc"), outDir = Path.Combine(dir, "out");
			File.WriteAllBytes(src, data);
			Directory.CreateDirectory(encDir);
			Directory.CreateDirectory(outDir);
			new Yenc().Encode(src, 128, encDir, parts);
			// Sorted by name, files[0] is the part that damage gets to rewrite.
			string[] files = Directory.GetFiles(encDir).OrderBy(f => f).ToArray();
			Assert.Equal(parts, files.Length);
			File.WriteAllText(files[0], damage(File.ReadAllText(files[0], System.Text.Encoding.Default)), System.Text.Encoding.Default);
			// All parts go to one Decode call, which must join them into a single file.
			Yenc.DecodedFile[] decoded = new Yenc().Decode(files, outDir);
			Assert.Single(decoded);
			return decoded[0];
		}

		[Theory]
		[InlineData(1)]
		[InlineData(3)]
		public void YencRoundTripChecksCrcAndSize(int parts)
		{
			byte[] data = Data(5000, 256);
			Yenc.DecodedFile file = DecodeParts(parts, s => s, data);
			Assert.True(file.IsCRCOK);
			Assert.True(file.IsSizeOK);
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "out", "data.bin")));
		}

		[Fact]
		public void YencDecodesPartAfterHeaderLines()
		{
			byte[] data = Data(5000, 256);
			// Puts a mail header and a blank line before the first part's yEnc text, which the
			// decoder has to skip.
			Yenc.DecodedFile file = DecodeParts(2, s => "Subject: data.bin\r\n\r\n" + s, data);
			Assert.True(file.IsCRCOK);
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "out", "data.bin")));
		}

		[Fact]
		public void YencOneBytePartGetsItsCrc()
		{
			// 7 bytes in 4 parts: the last part holds the one byte 42 ('*'), whose CRC-32 is 09B9265B.
			string src = Path.Combine(dir, "data.bin");
			File.WriteAllBytes(src, Data(7, 256));
			new Yenc().Encode(src, 128, dir, 4);
			Assert.Contains(" pcrc32=09B9265B ", File.ReadAllText(Path.Combine(dir, "data.bin.part3.yenc")));
		}

		[Fact]
		public void YencDamagedPartFailsCrc()
		{
			Yenc.DecodedFile file = DecodeParts(2, s =>
			{
				// Finds the line after the =ypart line and takes its tenth character. That
				// character is flipped between A and B, so the part's data always changes and its
				// CRC must no longer match.
				int body = s.IndexOf('\n', s.IndexOf("=ypart")) + 10;
				return s.Substring(0, body) + (s[body] == 'A' ? 'B' : 'A') + s.Substring(body + 1);
			}, Data(5000, 256));
			Assert.False(file.IsCRCOK);
		}
	}
}
