/*
 * Converts binary data to and from yEnc text and checks decoded output against the CRC-32 values
 * carried in the =ybegin, =ypart and =yend lines. The Encode overloads all end in a central
 * stream-based Encode, which builds each part's header lines and calls crc32 and yEncode over byte
 * ranges of one shared stream. The Decode overloads turn their input into a stream and run
 * yDecode, which writes decoded bytes at their stated offsets into output files, then
 * CheckDecodedIsOK, which checks whole-file CRC and size. The buffer size set through
 * FileBufferSize is shared by every helper, and Progress is raised from the CRC, encode and decode
 * loops.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace ElvaLia
{
    /// <summary>
    /// Holds no per-call state besides the buffer size and the progress delegate, so one instance
    /// can serve repeated calls, but calls on one instance share those two fields.
    /// </summary>
    public class Yenc
    {
        /// <summary>
        /// Parsed values of the three yEnc control lines; yDecode keeps one instance across lines,
        /// so fields set by an earlier line stay until a later line of the same kind overwrites
        /// them.
        /// </summary>
        private struct yHeader
        {
            /// <summary>
            /// Part number from part=, and the key under which yDecode stores that part's CRC
            /// result.
            /// </summary>
            public int Part;
            public int LineLength;
            /// <summary>
            /// Whole-file size from size= on the =ybegin line; yDecode copies it to StatedSize.
            /// </summary>
            public int Size;
            public string Filename;
            /// <summary>
            /// Whole-file CRC text from crc32=, and pCRC from pcrc32=, both compared as strings
            /// with the eight-digit uppercase hex text that crc32 returns.
            /// </summary>
            public string CRC;
            public string pCRC;
            /// <summary>
            /// One-based, inclusive byte offsets from =ypart, so partBegin 0 means no =ypart value
            /// has been read.
            /// </summary>
            public int partBegin;
            public int partEnd;
            /// <summary>
            /// Fills every field from all three lines, in the order begin, end, part.
            /// </summary>
            public yHeader(string yBegin, string yEnd, string yPart) : this()
            {
                FromYBegin(yBegin);
                FromYEnd(yEnd);
                FromYPart(yPart);
            }
            /// <summary>
            /// Reads the keys case-insensitively by searching a lower-cased copy, then slices the
            /// original line at the same index; each value except name= ends at the next space.
            /// </summary>
            public void FromYBegin(string yBegin)
            {
                int startPos;
                int endPos;
                startPos = yBegin.ToLower().IndexOf("part=");
                if (startPos != -1)
                {
                    // Skips the five characters of the key so the slice starts at the value; for
                    // "part=3 line=128" the slice is "3".
                    startPos += 5;
                    endPos = yBegin.IndexOf(" ", startPos);
                    this.Part = Conversions.ToInteger(yBegin.Substring(startPos, endPos - startPos));
                }
                startPos = yBegin.ToLower().IndexOf("line=");
                if (startPos != -1)
                {
                    startPos += 5;
                    endPos = yBegin.IndexOf(" ", startPos);
                    this.LineLength = Conversions.ToInteger(yBegin.Substring(startPos, endPos - startPos));
                }
                startPos = yBegin.ToLower().IndexOf("size=");
                if (startPos != -1)
                {
                    startPos += 5;
                    endPos = yBegin.IndexOf(" ", startPos);
                    this.Size = Conversions.ToInteger(yBegin.Substring(startPos, endPos - startPos));
                }
                // name= is read last and runs to the end of the line, trimmed, so a file name may
                // contain spaces.
                startPos = yBegin.ToLower().IndexOf("name=");
                if (startPos != -1)
                {
                    startPos += 5;
                    this.Filename = yBegin.Substring(startPos, yBegin.Length - startPos).Trim();
                }
            }
            /// <summary>
            /// pcrc32= may be the last token on the line, so a missing following space means the
            /// value runs to the line's end.
            /// </summary>
            public void FromYEnd(string yEnd)
            {
                int startPos;
                int endPos;
                startPos = yEnd.ToLower().IndexOf("pcrc32=");
                if (startPos != -1)
                {
                    startPos += 7;
                    endPos = yEnd.IndexOf(" ", startPos);
                    if (endPos == -1)
                        this.pCRC = yEnd.Substring(startPos, yEnd.Length - startPos);
                    else
                        this.pCRC = yEnd.Substring(startPos, endPos - startPos);
                }
                // The leading space keeps this search from matching the tail of "pcrc32="; with
                // "pcrc32=0A1B2C3D crc32=4E5F6071" it finds only the second key.
                startPos = yEnd.ToLower().IndexOf(" crc32=");
                if (startPos != -1)
                {
                    startPos += 7;
                    endPos = yEnd.IndexOf(" ", startPos);
                    if (endPos == -1)
                        this.CRC = yEnd.Substring(startPos, yEnd.Length - startPos);
                    else
                        this.CRC = yEnd.Substring(startPos, endPos - startPos);
                }
            }
            /// <summary>
            /// begin= must be followed by a space, while end= is taken to the end of the line and
            /// trimmed.
            /// </summary>
            public void FromYPart(string yPart)
            {
                int startPos;
                int endPos;
                startPos = yPart.ToLower().IndexOf("begin=");
                if (startPos != -1)
                {
                    startPos += 6;
                    endPos = yPart.IndexOf(" ", startPos);
                    this.partBegin = Conversions.ToInteger(yPart.Substring(startPos, endPos - startPos));
                }
                // "begin=" does not contain "end=", so this search finds the separate end key.
                startPos = yPart.ToLower().IndexOf("end=");
                if (startPos != -1)
                {
                    startPos += 4;
                    this.partEnd = Conversions.ToInteger(yPart.Substring(startPos, yPart.Length - startPos).Trim());
                }
            }
        }
        /// <summary>
        /// Version1_3 adds total= to multipart =ybegin lines and leaves tab bytes unescaped;
        /// Version1_1 escapes tab.
        /// </summary>
        public enum yencVersion
        {
            Version1_1, Version1_3
        }
        /// <summary>
        /// Result record per decoded output file; Filename holds the full output path, which is
        /// also the merge key in the multi-input Decode overloads.
        /// </summary>
        public struct DecodedFile
        {
            public string Filename;
            public string StatedCRC;
            public int StatedSize;
            /// <summary>
            /// IsSizeOK and IsCRCOK stay false unless CheckDecodedIsOK finds a non-empty StatedCRC
            /// for the entry.
            /// </summary>
            public bool IsSizeOK;
            public bool IsCRCOK;
            /// <summary>
            /// Maps a part number to whether that part's computed CRC matched its pcrc32.
            /// </summary>
            public System.Collections.Hashtable PartsCRCOK;

            /// <summary>
            /// Creates the PartsCRCOK table; an entry made with default(DecodedFile) would have no
            /// table, and yDecode adds to it.
            /// </summary>
            public DecodedFile(string Filename) : this()
            {
                PartsCRCOK = new Hashtable();
                this.Filename = Filename;
            }
        }
        /// <summary>
        /// Chunk size in bytes for crc32 and yEncode reads and for the StreamReader in yDecode,
        /// stored as the int value of BufferSize.
        /// </summary>
        private int _Buffer_size;
        public BufferSize FileBufferSize
        {
            get
            {
                return (BufferSize)this._Buffer_size;
            }
            set
            {
                this._Buffer_size = (int)value;
            }
        }
        /// <summary>
        /// Starts with BufferSize.Large until FileBufferSize is set.
        /// </summary>
        public Yenc() : base()
        {
            _Buffer_size = (int)BufferSize.Large;
        }
        /// <summary>
        /// Value and Total are a stream position and length cast to int; Operation tells which loop
        /// raised the event.
        /// </summary>
        public delegate void ProgressEventHandler(int Value, int Total, EventOperation Operation);
        private ProgressEventHandler ProgressEvent;
        /// <summary>
        /// Handlers go to a private delegate, which the loops check for null so nothing is raised
        /// without subscribers.
        /// </summary>
        public event ProgressEventHandler Progress
        {
            add
            {
                ProgressEvent += value;
            }
            remove
            {
                ProgressEvent -= value;
            }
        }
        /// <summary>
        /// Builds the 256-entry lookup table for the reflected CRC-32 used by crc32; each entry is
        /// the byte value run through eight shift-and-xor steps.
        /// </summary>
        private int[] FillCRCTable()
        {
            int[] crctable = new int[256];
            // The reflected CRC-32 polynomial 0xEDB88320 written as a signed int.
            int pol = -306674912;
            for (int i = 0; i <= 255; i++)
            {
                int j;
                int crc;
                crc = i;
                // Each step shifts right by one bit without sign extension and xors the polynomial
                // when the dropped bit was 1.
                for (j = 8; j >= 1; j += -1)
                {
                    if ((crc & 1) != 0)
                    {
                        // Clearing bit 0 first makes the division exact, and masking with
                        // 0x7FFFFFFF drops the sign, which emulates an unsigned shift on a
                        // negative int.
                        crc = (int)(((crc & -2) / 2L) & 2147483647L);
                        crc = crc ^ pol;
                    }
                    else
                        crc = (int)(((crc & -2) / 2L) & 2147483647L);
                }
                crctable[i] = crc;
            }
            return crctable;
        }
        /// <summary>
        /// Computes the CRC-32 of bytes StartStreamPosition through EndStreamPosition, both
        /// inclusive, and moves the stream position itself, so callers may mix it freely with
        /// yEncode on the same stream.
        /// </summary>
        private string crc32(ref System.IO.Stream Stream, int StartStreamPosition, int EndStreamPosition)
        {
            var crctable = FillCRCTable();
            var crc = -1;
            int index = 0;
            int buffer = this._Buffer_size;
            byte[] data = new byte[buffer];
            Stream.Position = StartStreamPosition;
            // The end is inclusive, hence <=; with start 0, end 9 and a 4-byte buffer it reads 4,
            // 4 and then 2 bytes.
            while (Stream.Position <= EndStreamPosition)
            {
                // Shrinks the last read so it stops at EndStreamPosition; the shrunk size stays
                // for any later pass.
                if (Stream.Position + buffer > EndStreamPosition)
                    buffer = (int)(EndStreamPosition - Stream.Position + 1);
                var readed = Stream.Read(data, 0, buffer);
                // Callers pass the stream length as the end, one past the last byte, so the extra
                // one-byte read returns 0 and ends the loop here.
                if (readed == 0)
                    break;
                if (ProgressEvent != null)
                {
                    ProgressEvent((int)Stream.Position, (int)Stream.Length, EventOperation.CRC32);
                }
                for (var i = 0; i <= readed - 1; i++)
                {
                    index = (crc ^ data[i]) & 0xff;
                    crc = ((crc & -256) / 256) & 0xffffff;
                    // == (crc SHR 8) AND &HFFFFFF
                    crc = crc ^ crctable[index];
                }
            }
            // Inverting the register gives the final CRC, formatted as eight uppercase hex digits.
            return string.Format("{0:X8}", (~crc));
        }
        /// <summary>
        /// Copies the table's values into an array of exactly Count entries, in the Hashtable's
        /// enumeration order, not insertion order.
        /// </summary>
        private Yenc.DecodedFile[] getDecodedFileArrayFromHashtable(Hashtable table)
        {
            Yenc.DecodedFile[] decodedFile = new Yenc.DecodedFile[table.Count - 1 + 1];
            int i = 0;
            var enumerator = table.GetEnumerator();
            while (enumerator.MoveNext())
            {
                decodedFile[i] = (Yenc.DecodedFile)enumerator.Value;
                i++;
            }
            return decodedFile;
        }
        /// <summary>
        /// Updates the array elements in place through ref, opening each output file that has a
        /// stated CRC to compare its full CRC and length with StatedCRC and StatedSize.
        /// </summary>
        private object CheckDecodedIsOK(ref DecodedFile[] decodedFilename)
        {
            object CheckDecodedIsOKRet = default(object);
            for (int i = 0; i <= decodedFilename.Length - 1; i++)
            {
                if (!string.IsNullOrEmpty(decodedFilename[i].StatedCRC))
                {
                    System.IO.Stream fileStream = new System.IO.FileStream(decodedFilename[i].Filename, FileMode.Open, FileAccess.Read);
                    // Passing the length as the end makes crc32 cover the whole file, ending at
                    // its zero-byte read.
                    decodedFilename[i].IsCRCOK = decodedFilename[i].StatedCRC == crc32(ref fileStream, 0, (int)fileStream.Length);
                    decodedFilename[i].IsSizeOK = decodedFilename[i].StatedSize == fileStream.Length;
                    fileStream.Close();
                }
            }
            return CheckDecodedIsOKRet;
        }
        /// <summary>
        /// Copies part results from the first entry into the second where the part number is
        /// missing, and returns the second, so its Filename, StatedSize and StatedCRC win and its
        /// own part results are kept.
        /// </summary>
        private Yenc.DecodedFile mergeDecodedFile(Yenc.DecodedFile DecodedFile1, Yenc.DecodedFile DecodedFile2)
        {
            var enumerator = DecodedFile1.PartsCRCOK.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (!DecodedFile2.PartsCRCOK.ContainsKey(enumerator.Key))
                    DecodedFile2.PartsCRCOK.Add(enumerator.Key, enumerator.Value);
            }
            return DecodedFile2;
        }
        /// <summary>
        /// Keeps only the last path segment of Filename, joins it to OutputPath with a backslash
        /// and returns the normalized full path.
        /// </summary>
        private static string GetOutputFilePath(string OutputPath, string Filename)
        {
            return System.IO.Path.GetFullPath(OutputPath + "\\" + System.IO.Path.GetFileName(Filename));
        }
        /// <summary>
        /// Reads the input line by line: =y lines update the shared header and switch or reposition
        /// the output file, other lines are decoded into the current output file, and each =yend
        /// records a DecodedFile keyed by the header's file name.
        /// </summary>
        private Yenc.DecodedFile[] yDecode(ref System.IO.Stream inStream, string OutputPath)
        {
            int posChar;
            System.IO.FileStream OutFileStream = null;
            // One header for the whole stream, so partBegin and partEnd read at =ypart are still
            // set when the matching =yend arrives.
            yHeader header = default(yHeader);
            // Reads with the default code page, so each decoded character maps back to a single
            // byte value.
            System.IO.StreamReader reader = new System.IO.StreamReader(inStream, System.Text.Encoding.Default, true, _Buffer_size);
            var line = reader.ReadLine();
            var listOfFile = new Hashtable();
            while (line != null)
            {
                // Data lines never start with =y after encoding, since a data byte of '=' is
                // escaped as "=}".
                if (line.StartsWith("=y"))
                {
                    if (line.StartsWith("=ybegin"))
                    {
                        header.FromYBegin(line);
                        if (OutFileStream != null)
                            OutFileStream.Close();
                        // Opened for reading too because the part CRC is later read back from this
                        // same stream; OpenOrCreate lets parts from several inputs write into one
                        // file.
                        OutFileStream = new System.IO.FileStream(GetOutputFilePath(OutputPath, header.Filename), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                        // partBegin is one-based, so 0 means no =ypart has set it and writing
                        // starts at byte 0.
                        if (header.partBegin == 0)
                            OutFileStream.Position = 0;
                        else
                            OutFileStream.Position = header.partBegin - 1;
                    }
                    else if (line.StartsWith("=ypart"))
                    {
                        header.FromYPart(line);
                        // Moves to the one-based begin offset, so each part lands at its own place
                        // in the file whatever order the parts arrive in.
                        OutFileStream.Position = header.partBegin - 1;
                    }
                    else if (line.StartsWith("=yend"))
                    {
                        header.FromYEnd(line);
                        // A file name seen before only adds the result for a part number that has
                        // no result yet.
                        if (listOfFile.ContainsKey(header.Filename))
                        {
                            var decodedFile = (DecodedFile)listOfFile[header.Filename];
                            if (!string.IsNullOrEmpty(header.pCRC) && !decodedFile.PartsCRCOK.ContainsKey(header.Part))
                            {
                                System.IO.Stream outStream = OutFileStream;
                                // The part's bytes are begin-1 through end-1, an inclusive range
                                // matching crc32; with begin=1 end=4 it checks bytes 0 to 3.
                                var partCRC = crc32(ref outStream, header.partBegin - 1, header.partEnd - 1);
                                OutFileStream = (System.IO.FileStream)outStream;
                                decodedFile.PartsCRCOK.Add(header.Part, header.pCRC == partCRC);
                            }
                            // The entry came out of the Hashtable as an unboxed copy, so it is
                            // stored back to keep the table current.
                            listOfFile[header.Filename] = decodedFile;
                        }
                        else
                        {
                            // Stored under the header's name but holding the full output path,
                            // which CheckDecodedIsOK opens.
                            var newFile = new Yenc.DecodedFile(GetOutputFilePath(OutputPath, header.Filename));
                            newFile.StatedSize = header.Size;
                            if (!string.IsNullOrEmpty(header.pCRC) && !newFile.PartsCRCOK.ContainsKey(header.Part))
                            {
                                System.IO.Stream outStream = OutFileStream;
                                var partCRC = crc32(ref outStream, header.partBegin - 1, header.partEnd - 1);
                                OutFileStream = (System.IO.FileStream)outStream;
                                newFile.PartsCRCOK.Add(header.Part, header.pCRC == partCRC);
                            }
                            // header.CRC may be null here, which passes this test but still counts
                            // as empty in CheckDecodedIsOK.
                            if (header.CRC != "")
                                newFile.StatedCRC = header.CRC;
                            listOfFile.Add(header.Filename, newFile);
                        }

                    }
                }
                else if (OutFileStream != null)
                {
                    // if not =ybegin, =ypart or =yend, it's binary data
                    char[] chars = line.ToCharArray(); // Get all chars in string
                    bool isEscapeChar = false;
                    int arrayIndex = 0;
                    // Sized for the worst case of one byte per character; escapes make the real
                    // count smaller.
                    byte[] temporaryData = new byte[chars.Length - 1 + 1];
                    // Starts at the character count and loses one per escape, giving the number of
                    // bytes actually decoded; for "=@k" it ends at 2.
                    int LineEncodedCount = temporaryData.Length;
                    if (ProgressEvent != null)
                    {
                        ProgressEvent((int)inStream.Position, (int)inStream.Length, EventOperation.Decode);
                    }
                    var loopTo = chars.Length - 1;
                    for (posChar = 0; posChar <= loopTo; posChar++)
                    {
                        byte currentByte;
                        currentByte = (byte)Strings.Asc(chars[posChar]);
                        // An '=' is dropped and only flags the following character.
                        if (currentByte == 61)
                        {
                            //current char is the "=" char
                            isEscapeChar = true;
                        }
                        else
                        {
                            // An escaped character was encoded with 64 added, so that is undone
                            // before the usual 42 is removed; "=@" becomes 0 and then 214.
                            if (isEscapeChar)
                            {
                                // Become decrease LineEncodedCount when current char is escapeChar
                                LineEncodedCount -= 1;
                                currentByte = (byte)((currentByte + 192) % 256);
                                // == ((currentByte - 64) MOD 256)
                                isEscapeChar = false;
                            }
                            // A plain 'k' (107) decodes to (107 + 214) % 256 = 65.
                            temporaryData[arrayIndex] = (byte)((currentByte + 214) % 256);
                            // Decoding calculation is : ((currentByte - 42) MOD 256)
                            arrayIndex += 1;
                        }
                    }
                    // Writes only the decoded bytes at the current file position, which advances
                    // for the next line.
                    OutFileStream.Write(temporaryData, 0, LineEncodedCount);
                }
                line = reader.ReadLine();
            }
            OutFileStream.Close();
            // Returns one entry per distinct =ybegin name in this input, in Hashtable order.
            return getDecodedFileArrayFromHashtable(listOfFile);
        }
        /// <summary>
        /// Encodes bytes from StartStreamPosition up to but not including EndStreamPosition, unlike
        /// crc32's inclusive end, and returns lines each ending in CRLF.
        /// </summary>
        private string yEncode(ref System.IO.Stream Stream, int StartStreamPosition, int EndStreamPosition, int LineLength, yencVersion Version)
        {
            var PrintData = new System.Text.StringBuilder();
            var currentLine = "";
            int currentByte;
            int posChar;
            int buffer = this._Buffer_size;
            byte[] data = new byte[buffer];
            Stream.Position = StartStreamPosition;
            // Exclusive end, hence <; callers pass partEnd + 1 or the stream length.
            while (Stream.Position < EndStreamPosition)
            {
                // The last read is cut so it ends exactly at EndStreamPosition.
                if (Stream.Position + buffer > EndStreamPosition)
                    buffer = (int)(EndStreamPosition - Stream.Position);
                var readed = Stream.Read(data, 0, buffer);
                if (readed == 0)
                    break;
                if (ProgressEvent != null)
                {
                    ProgressEvent((int)Stream.Position, (int)Stream.Length, EventOperation.Encode);
                }
                var loopTo = readed - 1;
                for (posChar = 0; posChar <= loopTo; posChar++)
                {
                    currentByte = (data[posChar] + 42) % 256;
                    // Encoding calculation is : ((currentByte + 42) MOD 256)
                    switch (currentByte)
                    {

                        // NUL, LF, CR and '=' cannot appear raw in a line, so each becomes '='
                        // plus the value shifted by 64; 61 becomes "=}".
                        case 0:
                        case 10:
                        case 13:
                        case 61:
                            {
                                currentLine = (currentLine + "=" + Strings.Chr((currentByte + 64) % 256).ToString());
                                break;
                            }

                        default:
                            {
                                // Tab (9) is escaped only for Version1_1, as "=I".
                                if (Version == yencVersion.Version1_1 & currentByte == 9)
                                {
                                    currentLine = (currentLine + "=" + Strings.Chr((currentByte + 64) % 256).ToString());
                                }
                                else
                                {
                                    currentLine += Strings.Chr(currentByte).ToString();
                                }

                                break;
                            }
                    }

                    // Breaks once the line reaches LineLength; an escape pair adds two characters,
                    // so with 128 a line at 127 can end at 129.
                    if (currentLine.Length >= LineLength)
                    {
                        PrintData.Append(currentLine + "\r\n");
                        currentLine = "";
                    }

                }
            }
            // The rest of the line, possibly empty, gets its own CRLF, and an empty line decodes
            // to no bytes.
            return PrintData.Append(currentLine + "\r\n").ToString();
        }
        /// <summary>
        /// Wraps the bytes in a MemoryStream and passes only the file-name part of FileName.
        /// </summary>
        public string[] Encode(byte[] BinaryDataToEncode, string FileName, int LineLength, int Parts = 1, yencVersion Version = yencVersion.Version1_1)
        {
            string[] EncodeRet = default(string[]);
            System.IO.Stream ms = new System.IO.MemoryStream(BinaryDataToEncode);
            EncodeRet = Encode(ref ms, System.IO.Path.GetFileName(FileName), LineLength, Parts, Version);
            return EncodeRet;
        }
        /// <summary>
        /// Opens the file for reading; the central Encode closes it when done.
        /// </summary>
        public string[] Encode(string FileNameToEncode, int LineLength, int Parts = 1, yencVersion Version = yencVersion.Version1_1)
        {
            string[] EncodeRet = default(string[]);
            System.IO.Stream fs = new System.IO.FileStream(FileNameToEncode, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            EncodeRet = Encode(ref fs, System.IO.Path.GetFileName(FileNameToEncode), LineLength, Parts, Version);
            return EncodeRet;
        }
        /// <summary>
        /// Returns one string per part, each holding =ybegin, an optional =ypart, data lines and
        /// =yend with no trailing line break; the caller's stream is closed on return.
        /// </summary>
        public string[] Encode(ref System.IO.Stream StreamToEncode, string FileName, int LineLength, int Parts = 1, yencVersion Version = yencVersion.Version1_1)
        {
            var EncodedDataParts = new string[Parts - 1 + 1];
            int partLength;
            // Whole-file CRC is computed once and repeated in every part's =yend.
            var CRC = crc32(ref StreamToEncode, 0, (int)StreamToEncode.Length);
            // Calculate EncodedDataParts length
            if (Parts > 1)
            {
                // if has multiple parts...
                if (StreamToEncode.Length % Parts == 0L)
                {
                    // An even split gives Length / Parts per part; otherwise it rounds up, so 10
                    // bytes in 3 parts gives 4, and the last part takes what is left.
                    partLength = (int)Math.Round(Conversion.Int(StreamToEncode.Length / (double)Parts));
                }
                else
                {
                    partLength = (int)Math.Round(Conversion.Int(StreamToEncode.Length / (double)Parts) + 1);
                }
                for (int i = 0; i <= (Parts - 1); i++)
                {
                    // For 10 bytes in 3 parts the zero-based ranges are 0–3, 4–7 and 8–9.
                    var partBegin = i * partLength;
                    int partEnd;
                    // The last part always ends at the final byte, so rounding up never runs past
                    // the stream's end.
                    if (i < (Parts - 1))
                        partEnd = partBegin + partLength - 1;
                    else
                        partEnd = (int)(StreamToEncode.Length - 1L);
                    string yBegin;
                    if (Version == yencVersion.Version1_1)
                    {
                        yBegin = "=ybegin part=" + Conversions.ToString(i + 1) + " line=" + Conversions.ToString(LineLength) + " size=" + Conversions.ToString(StreamToEncode.Length) + " name=" + System.IO.Path.GetFileName(FileName) + "\r\n";
                    }
                    else
                    {
                        yBegin = "=ybegin part=" + Conversions.ToString(i + 1) + " total=" + Conversions.ToString(Parts) + " line=" + Conversions.ToString(LineLength) + " size=" + Conversions.ToString(StreamToEncode.Length) + " name=" + System.IO.Path.GetFileName(FileName) + "\r\n";
                    }
                    // Offsets are written one-based and inclusive, which FromYPart and yDecode
                    // subtract one from.
                    string yPart = "=ypart begin=" + Conversions.ToString(partBegin + 1) + " end=" + Conversions.ToString(partEnd + 1) + "\r\n";
                    // The part CRC uses the inclusive range, while yEncode below is given partEnd
                    // + 1 as its exclusive end; both cover the same bytes.
                    string yEnd = "=yend size=" + Conversions.ToString(partEnd - partBegin + 1) + " part=" + Conversions.ToString(i + 1) + " pcrc32=" + crc32(ref StreamToEncode, partBegin, partEnd) + " crc32=" + CRC;
                    string SaveEncodedPart = yBegin;
                    SaveEncodedPart += yPart;
                    SaveEncodedPart += yEncode(ref StreamToEncode, partBegin, partEnd + 1, LineLength, Version);
                    SaveEncodedPart += yEnd;
                    EncodedDataParts[i] = SaveEncodedPart;
                }
            }
            else
            {
                // Parts = 1 |=> One file Only
                var YOneBegin = "=ybegin line=" + Conversions.ToString(LineLength) + " size=" + Conversions.ToString(StreamToEncode.Length) + " name=" + System.IO.Path.GetFileName(FileName) + " \r\n";
                // A single part has no part= key and no =ypart line, and its =ybegin line keeps a
                // space before the CRLF.
                YOneBegin += yEncode(ref StreamToEncode, 0, (int)StreamToEncode.Length, LineLength, Version);
                YOneBegin = YOneBegin + "=yend size=" + Conversions.ToString(StreamToEncode.Length) + " crc32=" + CRC;
                EncodedDataParts[0] = YOneBegin;
            }
            // Closing here means the caller's stream cannot be reused after Encode.
            StreamToEncode.Close();
            return EncodedDataParts;
        }
        /// <summary>
        /// Encodes one part on its own, using the same part size and offsets as the multipart
        /// Encode, so parts made by separate calls fit together.
        /// </summary>
        public string Encode(ref System.IO.Stream StreamToEncode, string FileName, int LineLength, int Parts, int Part, yencVersion Version = yencVersion.Version1_1)
        {
            string EncodeRet = default(string);
            int FilesPartLength;
            if (StreamToEncode.Length % Parts == 0L)
            {
                FilesPartLength = (int)Math.Round(Conversion.Int(StreamToEncode.Length / (double)Parts));
            }
            else
            {
                FilesPartLength = (int)Math.Round(Conversion.Int(StreamToEncode.Length / (double)Parts) + 1);
            }
            // Part is one-based from the caller and zero-based from here on; Part 2 of 3 over 10
            // bytes covers bytes 4 to 7.
            Part = Part - 1;
            var partBegin = Part * FilesPartLength;
            int partEnd;
            if (Part < (Parts - 1))
                partEnd = partBegin + FilesPartLength - 1;
            else
                partEnd = (int)(StreamToEncode.Length - 1L);
            string yBegin;
            if (Version == yencVersion.Version1_1)
            {
                yBegin = "=ybegin part=" + Conversions.ToString(Part + 1) + " line=" + Conversions.ToString(LineLength) + " size=" + Conversions.ToString(StreamToEncode.Length) + " name=" + System.IO.Path.GetFileName(FileName) + "\r\n";
            }
            else
            {
                yBegin = "=ybegin part=" + Conversions.ToString(Part + 1) + " total=" + Conversions.ToString(Parts) + " line=" + Conversions.ToString(LineLength) + " size=" + Conversions.ToString(StreamToEncode.Length) + " name=" + System.IO.Path.GetFileName(FileName) + "\r\n";
            }
            string yPart = "=ypart begin=" + Conversions.ToString(partBegin + 1) + " end=" + Conversions.ToString(partEnd + 1) + "\r\n";
            // The whole-file CRC is recomputed on every call because this overload builds a single
            // part.
            string yEnd = "=yend size=" + Conversions.ToString(partEnd - partBegin + 1) + " part=" + Conversions.ToString(Part + 1) + " pcrc32=" + crc32(ref StreamToEncode, partBegin, partEnd) + " crc32=" + crc32(ref StreamToEncode, 0, (int)StreamToEncode.Length);
            string SaveEncodedPart = yBegin;
            SaveEncodedPart += yPart;
            SaveEncodedPart += yEncode(ref StreamToEncode, partBegin, partEnd + 1, LineLength, Version);
            SaveEncodedPart += yEnd;
            EncodeRet = SaveEncodedPart;
            // The caller's stream is closed here as well.
            StreamToEncode.Close();
            return EncodeRet;
        }
        /// <summary>
        /// Wraps the bytes in a MemoryStream; the wrapped overload closes it.
        /// </summary>
        public string Encode(byte[] BinaryDataToEncode, string FileName, int LineLength, int Parts, int Part, yencVersion Version = yencVersion.Version1_1)
        {
            string EncodeRet = default(string);
            System.IO.Stream ms = new System.IO.MemoryStream(BinaryDataToEncode);
            EncodeRet = Encode(ref ms, System.IO.Path.GetFileName(FileName), LineLength, Parts, Part, Version);
            return EncodeRet;
        }
        public string Encode(string FileNameToEncode, int LineLength, int Parts, int Part, yencVersion Version = yencVersion.Version1_1)
        {
            string EncodeRet = default(string);
            System.IO.Stream fs = new System.IO.FileStream(FileNameToEncode, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            EncodeRet = Encode(ref fs, System.IO.Path.GetFileName(FileNameToEncode), LineLength, Parts, Part, Version);
            return EncodeRet;
        }
        /// <summary>
        /// Builds the same text as the string[] Encode but writes each part to its own file under
        /// PathToEncodedFiles instead of returning it.
        /// </summary>
        public void Encode(ref System.IO.Stream StreamToEncode, string FileName, int LineLength, string PathToEncodedFiles, int Parts = 1, yencVersion Version = yencVersion.Version1_1)
        {
            int partLength;
            var CRC = crc32(ref StreamToEncode, 0, (int)StreamToEncode.Length);
            // Calculate EncodedDataParts length
            if (Parts > 1)
            {
                // if has multiple parts...
                if (StreamToEncode.Length % Parts == 0L)
                {
                    partLength = (int)Math.Round(Conversion.Int(StreamToEncode.Length / (double)Parts));
                }
                else
                {
                    partLength = (int)Math.Round(Conversion.Int(StreamToEncode.Length / (double)Parts) + 1);
                }
                for (int i = 0; i <= (Parts - 1); i++)
                {
                    var partBegin = i * partLength;
                    int partEnd;
                    if (i < (Parts - 1))
                        partEnd = partBegin + partLength - 1;
                    else
                        partEnd = (int)(StreamToEncode.Length - 1L);
                    string yBegin;
                    if (Version == yencVersion.Version1_1)
                    {
                        yBegin = "=ybegin part=" + Conversions.ToString(i + 1) + " line=" + Conversions.ToString(LineLength) + " size=" + Conversions.ToString(StreamToEncode.Length) + " name=" + System.IO.Path.GetFileName(FileName) + "\r\n";
                    }
                    else
                    {
                        yBegin = "=ybegin part=" + Conversions.ToString(i + 1) + " total=" + Conversions.ToString(Parts) + " line=" + Conversions.ToString(LineLength) + " size=" + Conversions.ToString(StreamToEncode.Length) + " name=" + System.IO.Path.GetFileName(FileName) + "\r\n";
                    }
                    string yPart = "=ypart begin=" + Conversions.ToString(partBegin + 1) + " end=" + Conversions.ToString(partEnd + 1) + "\r\n";
                    string yEnd = "=yend size=" + Conversions.ToString(partEnd - partBegin + 1) + " part=" + Conversions.ToString(i + 1) + " pcrc32=" + crc32(ref StreamToEncode, partBegin, partEnd) + " crc32=" + CRC;
                    string SaveEncodedPart = yBegin;
                    SaveEncodedPart += yPart;
                    SaveEncodedPart += yEncode(ref StreamToEncode, partBegin, partEnd + 1, LineLength, Version);
                    SaveEncodedPart += yEnd;
                    // Output name is FileName plus ".part", the zero-based part index and ".yenc",
                    // written with the default code page and replacing any existing file.
                    System.IO.StreamWriter swOutputFiles = new System.IO.StreamWriter(new System.IO.FileStream(System.IO.Path.GetFullPath(PathToEncodedFiles + "\\" + FileName + ".part" + Conversions.ToString(i) + ".yenc"), System.IO.FileMode.Create, System.IO.FileAccess.Write), System.Text.Encoding.Default);
                    swOutputFiles.Write(SaveEncodedPart);
                    swOutputFiles.Close();
                }
            }
            else
            {
                // Parts = 1 |=> One file Only
                var YOneBegin = "=ybegin line=" + Conversions.ToString(LineLength) + " size=" + Conversions.ToString(StreamToEncode.Length) + " name=" + System.IO.Path.GetFileName(FileName) + " \r\n";
                YOneBegin += yEncode(ref StreamToEncode, 0, (int)StreamToEncode.Length, LineLength, Version);
                YOneBegin = YOneBegin + "=yend size=" + Conversions.ToString(StreamToEncode.Length) + " crc32=" + CRC;
                // A single part goes to FileName plus ".yenc".
                System.IO.StreamWriter swOutputFiles = new System.IO.StreamWriter(new System.IO.FileStream(System.IO.Path.GetFullPath(PathToEncodedFiles + "\\" + FileName + ".yenc"), System.IO.FileMode.Create, System.IO.FileAccess.Write), System.Text.Encoding.Default);
                swOutputFiles.Write(YOneBegin);
                swOutputFiles.Close();
            }
            // The caller's stream is closed after all files are written.
            StreamToEncode.Close();
        }
        public void Encode(byte[] BinaryDataToEncode, string FileName, int LineLength, string PathToEncodedFiles, int Parts = 1, yencVersion Version = yencVersion.Version1_1)
        {
            System.IO.Stream ms = new System.IO.MemoryStream(BinaryDataToEncode);
            Encode(ref ms, System.IO.Path.GetFileName(FileName), LineLength, PathToEncodedFiles, Parts, Version);
        }
        public void Encode(string FileNameToEncode, int LineLength, string PathToEncodedFiles, int Parts = 1, yencVersion Version = yencVersion.Version1_1)
        {
            System.IO.Stream fs = new System.IO.FileStream(FileNameToEncode, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            Encode(ref fs, System.IO.Path.GetFileName(FileNameToEncode), LineLength, PathToEncodedFiles, Parts, Version);
        }

        /// <param name="FilenameToDecode">File to decode</param>
        public Yenc.DecodedFile[] Decode(string FilenameToDecode, string OutputPath)
        {
            // Reads an encoded file from disk; the helper takes a ref Stream, so the stream is
            // passed through a Stream variable and cast back.
            System.IO.FileStream fs = new System.IO.FileStream(FilenameToDecode, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            Yenc.DecodedFile[] decodedFilenames;
            System.IO.Stream stream = fs;
            var decoded = yDecode(ref stream, OutputPath);
            fs = (System.IO.FileStream)stream;
            decodedFilenames = decoded;
            // Fills in IsCRCOK and IsSizeOK for each entry before returning.
            CheckDecodedIsOK(ref decodedFilenames);
            fs.Close();
            return decodedFilenames;
        }

        /// <param name="StreamToDecode">A Stream to decode</param>
        /// <param name="OutputPath">Where file has to be saved</param>
        public Yenc.DecodedFile[] Decode(System.IO.Stream StreamToDecode, string OutputPath)
        {
            // Decodes from the caller's stream at its current position, then closes it.
            Yenc.DecodedFile[] decodedFilenames;
            decodedFilenames = yDecode(ref StreamToDecode, OutputPath);
            CheckDecodedIsOK(ref decodedFilenames);
            StreamToDecode.Close();
            return decodedFilenames;
        }

        /// <param name="StringToDecode">String to decode</param>
        /// <param name="OutputPath">Where file has to be saved</param>
        /// <param name="Dummy">Unused, only distinguishes this overload</param>
        public Yenc.DecodedFile[] Decode(string StringToDecode, string OutputPath, int Dummy)
        {
            // Treats the string as encoded text, turning it into bytes with the default code page
            // so yDecode reads the same characters back.
            System.IO.MemoryStream ms = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(StringToDecode));
            Yenc.DecodedFile[] decodedFilenames;
            System.IO.Stream stream = ms;
            var decoded = yDecode(ref stream, OutputPath);
            ms = (System.IO.MemoryStream)stream;
            decodedFilenames = decoded;
            CheckDecodedIsOK(ref decodedFilenames);
            ms.Close();
            return decodedFilenames;
        }

        /// <param name="CharsToDecode">Chars aray to decode</param>
        /// <param name="OutputPath">Where file has to be saved</param>
        public Yenc.DecodedFile[] Decode(char[] CharsToDecode, string OutputPath)
        {
            // Same as the string overload but from a char array.
            System.IO.MemoryStream ms = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(CharsToDecode));
            Yenc.DecodedFile[] decodedFilenames;
            System.IO.Stream stream = ms;
            var decoded = yDecode(ref stream, OutputPath);
            ms = (System.IO.MemoryStream)stream;
            decodedFilenames = decoded;
            CheckDecodedIsOK(ref decodedFilenames);
            ms.Close();
            return decodedFilenames;
        }

        /// <param name="FilenamesToDecode">Files to decode</param>
        /// <param name="OutputPath">Where file has to be saved</param>
        public Yenc.DecodedFile[] Decode(string[] FilenamesToDecode, string OutputPath)
        {
            // Decodes each file in turn and merges results that share an output path, so a
            // multipart set spread over several inputs ends up as one entry.
            Yenc.DecodedFile[] DecodeRet = default(Yenc.DecodedFile[]);
            var listOfFile = new Hashtable();
            Yenc.DecodedFile[] decodedFiles;
            var loopTo = FilenamesToDecode.Length - 1;
            for (int i = 0; i <= loopTo; i++)
            {
                System.IO.FileStream fs = new System.IO.FileStream(FilenamesToDecode[i], System.IO.FileMode.Open, System.IO.FileAccess.Read);
                Yenc.DecodedFile[] decodedFilenames;
                System.IO.Stream stream = fs;
                var decoded = yDecode(ref stream, OutputPath);
                fs = (System.IO.FileStream)stream;
                decodedFilenames = decoded;
                var loopTo1 = decodedFilenames.Length - 1;
                for (int j = 0; j <= loopTo1; j++)
                {
                    // Merging keeps part results from earlier inputs and takes the rest of the
                    // entry from the later one.
                    if (listOfFile.ContainsKey(decodedFilenames[j].Filename))
                        listOfFile[decodedFilenames[j].Filename] = mergeDecodedFile((DecodedFile)listOfFile[decodedFilenames[j].Filename], decodedFilenames[j]);
                    else
                        listOfFile.Add(decodedFilenames[j].Filename, decodedFilenames[j]);
                }
                fs.Close();
            }
            decodedFiles = getDecodedFileArrayFromHashtable(listOfFile);
            // Whole-file CRC and size are checked only once, after every input has written its
            // parts.
            CheckDecodedIsOK(ref decodedFiles);
            DecodeRet = decodedFiles;
            return DecodeRet;
        }

        /// <param name="StringsToDecode">Strings to decode</param>
        /// <param name="OutputPath">Where file has to be saved</param>
        /// <param name="Dummy">Unused, only distinguishes this overload</param>
        public Yenc.DecodedFile[] Decode(string[] StringsToDecode, string OutputPath, int Dummy)
        {
            // Same merge as the file-array overload, with each string turned into bytes by the
            // default code page.
            Yenc.DecodedFile[] DecodeRet = default(Yenc.DecodedFile[]);
            var listOfFile = new Hashtable();
            Yenc.DecodedFile[] decodedFiles;
            var loopTo = StringsToDecode.Length - 1;
            for (int i = 0; i <= loopTo; i++)
            {
                // Each string is decoded on its own, so every string must carry its own =ybegin
                // line before any data.
                System.IO.MemoryStream ms = new System.IO.MemoryStream(System.Text.Encoding.Default.GetBytes(StringsToDecode[i]));
                Yenc.DecodedFile[] decodedFilenames;
                System.IO.Stream stream = ms;
                var decoded = yDecode(ref stream, OutputPath);
                ms = (System.IO.MemoryStream)stream;
                decodedFilenames = decoded;
                var loopTo1 = decodedFilenames.Length - 1;
                for (int j = 0; j <= loopTo1; j++)
                {
                    if (listOfFile.ContainsKey(decodedFilenames[j].Filename))
                        listOfFile[decodedFilenames[j].Filename] = mergeDecodedFile((DecodedFile)listOfFile[decodedFilenames[j].Filename], decodedFilenames[j]);
                    else
                    {
                        listOfFile.Add(decodedFilenames[j].Filename, decodedFilenames[j]);
                    }
                }
                ms.Close();
            }
            decodedFiles = getDecodedFileArrayFromHashtable(listOfFile);
            CheckDecodedIsOK(ref decodedFiles);
            DecodeRet = decodedFiles;
            return DecodeRet;
        }
    }
}
