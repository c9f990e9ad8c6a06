/*
 * Checks the Base64MIME file coder: a round trip over more than one read chunk, the header and
 * footer lines given to its constructor, where Decode stops or throws on bad lines, and that a
 * missing input file leaves no output behind. Each test instance works in its own temp folder,
 * which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PridaTix.Tests
{
	public class Base64MIMETests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "b64mime-" + Guid.NewGuid().ToString("N"));

		public Base64MIMETests() { Directory.CreateDirectory(dir); }

		public void Dispose() { Directory.Delete(dir, true); }

		string F(string name) { return Path.Combine(dir, name); }

		[Fact]
		public void EncodeDecodeRoundTripInWholeLines()
		{
			// 100000 bytes span two read chunks: no padding or short line may appear at the seam.
			byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7 % 251)).ToArray();
			File.WriteAllBytes(F("in.bin"), data);
			new Base64MIME("", "").Encode(F("in.bin"), F("in.b64"));
			string[] lines = File.ReadAllLines(F("in.b64"));
			// With 76-character lines of 57 bytes, 100000 bytes make 1754 full lines (99978 bytes)
			// and a last line of 22 bytes. That last line is 32 characters with padding, which is
			// why only it is excused.
			Assert.All(lines.Take(lines.Length - 1), line => Assert.Equal(76, line.Length));
			new Base64MIME("", "").Decode(F("in.b64"), F("out.bin"));
			Assert.Equal(data, File.ReadAllBytes(F("out.bin")));
		}

		[Fact]
		public void EncodeWritesHeaderAndFooterAroundBody()
		{
			File.WriteAllBytes(F("in.bin"), new byte[] { 1, 2, 3 });
			new Base64MIME("Content-Transfer-Encoding: base64", "--end").Encode(F("in.bin"), F("in.b64"));
			Assert.Equal(new[] { "Content-Transfer-Encoding: base64", "AQID", "--end" }, File.ReadAllLines(F("in.b64")));
		}

		[Fact]
		public void DecodeStopsAtBlankLineAndRejectsNonBase64Lines()
		{
			File.WriteAllText(F("blank.b64"), "QUJD\r\n\r\nREVG\r\n");
			new Base64MIME("", "").Decode(F("blank.b64"), F("blank.bin"));
			Assert.Equal("ABC", Encoding.ASCII.GetString(File.ReadAllBytes(F("blank.bin"))));

			// An 80-character line is longer than any line the encoder writes and must throw
			// InvalidDataException; a header-like line must throw FormatException instead.
			File.WriteAllText(F("long.b64"), "QUJD\r\n" + new string('A', 80) + "\r\n");
			Assert.Throws<InvalidDataException>(() => new Base64MIME("", "").Decode(F("long.b64"), F("long.bin")));
			File.WriteAllText(F("header.b64"), "Content-Type: text/plain\r\nQUJD\r\n");
			Assert.Throws<FormatException>(() => new Base64MIME("", "").Decode(F("header.b64"), F("header.bin")));
		}

		[Fact]
		public void MissingInputFileThrowsAndWritesNothing()
		{
			Assert.Throws<FileNotFoundException>(() => new Base64MIME("", "").Encode(F("none.bin"), F("out.b64")));
			Assert.Throws<FileNotFoundException>(() => new Base64MIME("", "").Decode(F("none.b64"), F("out.bin")));
			Assert.Empty(Directory.GetFiles(dir));
		}
	}
}
