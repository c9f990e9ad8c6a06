/*
 * Converts data to and from uuencoded text. Every Encode overload ends in one of the two stream
 * overloads, which read 45-character blocks through a StreamReader and turn each block into a
 * length character plus four-character groups, either returning the text or writing it to a file.
 * Decode reads lines, opens a new output file under the output folder at each "begin" line, and
 * writes decoded bytes until "end". FileBufferSize sets the buffer for every reader and writer,
 * and Progress fires after each full encoded block and after each decoded line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace ElvaLia
{
	public class UUEncode
	{
		/// <summary>
		/// Value and Total are the source stream's Position and Length at the moment of the report.
		/// </summary>
		public delegate void ProgressEventHandler (int Value, int Total, EventOperation Operation);
		private int _Buffer_size;

		/// <summary>
		/// Full paths of every file Decode creates; the list grows across calls and is never
		/// cleared here.
		/// </summary>
		public List<string> files;

		/// <summary>
		/// 45 input characters per full line, which encode to 60 output characters.
		/// </summary>
		const int BlockSize = 45;

		private ProgressEventHandler ProgressEvent;

		public UUEncode () {
			this._Buffer_size = (int)BufferSize.Large;
			files = new List<string> ();
		}

		public BufferSize FileBufferSize {
			get { return (BufferSize)_Buffer_size; }
			set { _Buffer_size = (int)value; }
		}

		public event ProgressEventHandler Progress {
			add { ProgressEvent = (ProgressEventHandler)System.Delegate.Combine (ProgressEvent, value); }
			remove { ProgressEvent = (ProgressEventHandler)System.Delegate.Remove (ProgressEvent, value); }
		}

		/// <summary>
		/// A length of 0 becomes a backtick (96) rather than a space; otherwise 32 is added, so 45
		/// becomes 'M' (77).
		/// </summary>
		string EncodeLineLength (short c) {
			string functionReturnValue;
			if (c == 0) {
				functionReturnValue = "`";
			} else {
				c = (short)(c + 32);
				functionReturnValue = Conversions.ToString (Strings.Chr (c));
			}
			return functionReturnValue;
		}

		/// <summary>
		/// For example, "Cat" (67, 97, 116) splits into the six-bit values 16, 54, 5, 52, which
		/// become "0V%T" after adding 32.
		/// </summary>
		string EncodeChars (char[] Chars) {
			StringBuilder sb = new StringBuilder ();
			int i;
			byte[] ByteStr4 = new byte[4];
			byte[] ByteStr3 = new byte[3];

			if (Chars.Length % 3 != 0) {
				// Pads with '\0' up to a multiple of 3, e.g. length 4 becomes 4-1+2+1 = 6; the
				// checked casts below throw if a character code exceeds 255.
				Chars = (char[])Utils.CopyArray (Chars, new char[Chars.Length - 1 + (3 - Chars.Length % 3) + 1]);
			}

			for (i = 0; i <= Chars.Length - 1; i += 3) {
				ByteStr3 [0] = checked((byte)Strings.Asc (Chars [i]));
				ByteStr3 [1] = checked((byte)Strings.Asc (Chars [i + 1]));
				ByteStr3 [2] = checked((byte)Strings.Asc (Chars [i + 2]));
				ByteStr4 [0] = (byte)(ByteStr3 [0] / 4 + 32);
				ByteStr4 [1] = (byte)(ByteStr3 [0] % 4 * 16 + (ByteStr3 [1] / 16 + 32));
				ByteStr4 [2] = (byte)(ByteStr3 [1] % 16 * 4 + (ByteStr3 [2] / 64 + 32));
				ByteStr4 [3] = (byte)(ByteStr3 [2] % 64 + 32);
				// Any six-bit zero is written as a backtick instead of a space; UUDecode maps it
				// back.
				if (ByteStr4 [0] == 32) {
					ByteStr4 [0] = 96;
				}
				if (ByteStr4 [1] == 32) {
					ByteStr4 [1] = 96;
				}
				if (ByteStr4 [2] == 32) {
					ByteStr4 [2] = 96;
				}
				if (ByteStr4 [3] == 32) {
					ByteStr4 [3] = 96;
				}
				sb.Append (Strings.Chr (ByteStr4 [0]));
				sb.Append (Strings.Chr (ByteStr4 [1]));
				sb.Append (Strings.Chr (ByteStr4 [2]));
				sb.Append (Strings.Chr (ByteStr4 [3]));
			}

			return sb.ToString ();
		}

		/// <summary>
		/// Chars must be a multiple of 4 long; numBytes trims the padding bytes added by
		/// EncodeChars.
		/// </summary>
		string UUDecode (char[] Chars, int numBytes) {
			StringBuilder sb = new StringBuilder ();
			int i, j;
			byte[] ByteStr4 = new byte[4];
			byte[] ByteStr3 = new byte[3];

			for (i = 0; i <= Chars.Length - 1; i += 4) {
				ByteStr4 [0] = checked((byte)Strings.Asc (Chars [i]));
				ByteStr4 [1] = checked((byte)Strings.Asc (Chars [i + 1]));
				ByteStr4 [2] = checked((byte)Strings.Asc (Chars [i + 2]));
				ByteStr4 [3] = checked((byte)Strings.Asc (Chars [i + 3]));
				if (ByteStr4 [0] == 96) {
					ByteStr4 [0] = 32;
				}
				if (ByteStr4 [1] == 96) {
					ByteStr4 [1] = 32;
				}
				if (ByteStr4 [2] == 96) {
					ByteStr4 [2] = 32;
				}
				if (ByteStr4 [3] == 96) {
					ByteStr4 [3] = 32;
				}
				ByteStr3 [0] = checked((byte)((ByteStr4 [0] - 32) * 4 + (ByteStr4 [1] - 32) / 16));
				// Taking % on the raw values works because the offset 32 is divisible by both 16
				// and 4.
				ByteStr3 [1] = checked((byte)(ByteStr4 [1] % 16 * 16 + (ByteStr4 [2] - 32) / 4));
				ByteStr3 [2] = checked((byte)(ByteStr4 [2] % 4 * 64 + (ByteStr4 [3] - 32)));
				// For example, with numBytes 4 and eight characters, the second group finds 3+3 >
				// 4, so rest is 1 and only one byte is kept.
				if (sb.Length + 3 > numBytes) {
					int rest = numBytes - sb.Length;
					for (j = 0; j < rest; j++) {
						sb.Append (Strings.Chr (ByteStr3 [j]));
					}
				} else {
					sb.Append (Strings.Chr (ByteStr3 [0]));
					sb.Append (Strings.Chr (ByteStr3 [1]));
					sb.Append (Strings.Chr (ByteStr3 [2]));
				}
			}

			return sb.ToString ();
		}

		public string Encode (Stream StreamToEncode, string Filename) {
			StringBuilder s = new StringBuilder ();
			
			s.Append ("begin 644 " + Path.GetFileName(Filename) + "\r\n");
			

			StreamReader sr = new StreamReader (StreamToEncode, Encoding.Default, false, _Buffer_size);

			// Number of full 45-character lines; for a 100-byte stream that is 2, leaving 10 for
			// the last line.
			int lineCount = checked((int)(StreamToEncode.Length / BlockSize));
			char[] charBuffer = new char[BlockSize];

			for (int i = 1; i <= lineCount; i++) {
				sr.ReadBlock (charBuffer, 0, BlockSize);
				s.Append (EncodeLineLength (BlockSize) + EncodeChars (charBuffer) + "\r\n");
				if (ProgressEvent != null) {
					// The underlying Position advances in buffer-sized reads by the StreamReader,
					// so it can run ahead of the blocks encoded so far.
					ProgressEvent (checked((int)StreamToEncode.Position), checked((int)StreamToEncode.Length), EventOperation.Encode);
				}
			}

			// Encode and output any remaining bytes
			if (StreamToEncode.Length % BlockSize > 0) {
				charBuffer = sr.ReadToEnd ().ToCharArray ();
				// The length character counts the characters the reader returned, not the bytes
				// left in the stream.
				s.Append (EncodeLineLength (checked((short)(charBuffer.Length))) + EncodeChars (charBuffer) + "\r\n");
			}

			// A zero-length line ("`") followed by "end" closes the block.
			s.Append (EncodeLineLength (0) + "\r\nend\r\n");

			return s.ToString ();
		}

		public string Encode (byte[] BinaryDataToEncode, string Filename) {
			MemoryStream ms = new MemoryStream (BinaryDataToEncode);
			string result = Encode (ms, Filename);
			ms.Close ();
			return result;
		}

		public string Encode (string FilenameToEncode) {
			FileStream fs = new FileStream (FilenameToEncode, FileMode.Open, FileAccess.Read);
			string result;
			try {
				result = Encode (fs, FilenameToEncode);
			} finally {
				fs.Close ();
			}
			return result;
		}

		public void Encode (Stream StreamToEncode, string Filename, string OutputFilename) {
			int lineCount = checked((int)(StreamToEncode.Length / BlockSize));
			StreamReader sr = new StreamReader (StreamToEncode, Encoding.Default, false, _Buffer_size);
			// FileMode.Create overwrites any existing output file.
			StreamWriter sw = new StreamWriter (new FileStream (OutputFilename, FileMode.Create, FileAccess.Write), Encoding.Default, _Buffer_size);
			try {

			sw.Write ("begin 644 " + Path.GetFileName(Filename) + "\r\n");

			char[] charBuffer = new char[BlockSize];

			for (int i = 1; i <= lineCount; i++) {
				sr.ReadBlock (charBuffer, 0, BlockSize);
				sw.Write (EncodeLineLength (BlockSize) + EncodeChars (charBuffer) + "\r\n");
				if (ProgressEvent != null) {
					ProgressEvent (checked((int)StreamToEncode.Position), checked((int)StreamToEncode.Length), EventOperation.Encode);
				}
			}

			// Encode and output any remaining bytes
			if (StreamToEncode.Length % BlockSize > 0) {
				charBuffer = sr.ReadToEnd ().ToCharArray ();
				sw.Write (EncodeLineLength (checked((short)(charBuffer.Length))) + EncodeChars (charBuffer) + "\r\n");
			}

			sw.Write (EncodeLineLength (0) + "\r\nend\r\n");

			} finally {
				sw.Close ();
			}
		}

		public void Encode (byte[] BinaryDataToEncode, string Filename, string OutputFilename) {
			MemoryStream ms = new MemoryStream (BinaryDataToEncode);
			Encode (ms, Filename, OutputFilename);
			ms.Close ();
		}

		public void Encode (string FilenameToEncode, string OutputFilename) {
			FileStream fs = new FileStream (FilenameToEncode, FileMode.Open, FileAccess.Read);
			try {
				Encode (fs, FilenameToEncode, OutputFilename);
			} finally {
				fs.Close ();
			}
		}

		public string Decode (Stream StreamToDecode, string OutputPath) {
			// Unlike Encode, this reader detects byte order marks.
			StreamReader sr = new StreamReader (StreamToDecode, Encoding.Default, true, _Buffer_size);
			StreamWriter sw = null;
			string dest_path = "";
			bool is_decoding = false;
			string l = sr.ReadLine ();			
			try {
			while (l != null) {
				if (l.StartsWith ("begin ")) {
					is_decoding = true;
					// Get path
					int x = l.IndexOf (" ");
					// The file name is everything after the second space, skipping the "begin"
					// word and the mode.
					x = l.IndexOf (" ", x + 1);
					string base_path = Path.GetFullPath (OutputPath + "\\");
					dest_path = Path.GetFullPath(OutputPath + "\\" + l.Substring (x + 1).Trim());
					// Rejects names that leave the output folder or are empty; e.g. OutputPath
					// "C:\out" with name "..\x" resolves to "C:\x", which lacks the "C:\out\"
					// prefix.
					if (!dest_path.StartsWith (base_path, StringComparison.OrdinalIgnoreCase) || dest_path.Length == base_path.Length) {
						throw new IOException ("The file name in the begin line points outside the output folder: " + l.Substring (x + 1).Trim ());
					}
					files.Add (dest_path);

					// A new begin line without a preceding end closes the previous file.
					if (sw != null) {
						sw.Close ();
					}
					sw = new StreamWriter (new FileStream (dest_path, FileMode.Create, FileAccess.Write), Encoding.Default, _Buffer_size);
				} else if (is_decoding) {
					if ((string.Compare (l, "end", false) != 0) & ! (sw == null)) {
						// find out how many bytes to decode
						int bytecount = Strings.Asc (l.Substring (0, 1));
						if (bytecount != 96) {
							sw.Write (UUDecode (l.Substring (1, l.Length - 1).ToCharArray (), bytecount - 32));
						}
					} else {
						is_decoding = false;
						sw.Close ();
					}
				}
				l = sr.ReadLine ();

				if (ProgressEvent != null) {
					ProgressEvent (checked((int)StreamToDecode.Position), checked((int)StreamToDecode.Length), EventOperation.Decode);
				}
			}
			} finally {
				// Also closes the writer when a begin line throws or input ends without "end".
				if (sw != null) {
					sw.Close ();
				}
			}
			// Path of the last file started, or an empty string if no begin line was found.
			return dest_path;
		}

		public string Decode (string FilenameToDecode, string OutputPath) {
			FileStream fs = new FileStream (FilenameToDecode, FileMode.Open, FileAccess.Read);
			string result;
			try {
				result = Decode (fs, OutputPath);
			} finally {
				fs.Close ();
			}
			return result;
		}
	}
}
