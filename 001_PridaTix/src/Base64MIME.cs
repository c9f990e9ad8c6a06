/*
 * Wraps a file's bytes in base64 text and turns such text back into bytes. Encode reads the input
 * in fixed chunks and writes each chunk as base64 lines of 76 characters, with an optional text
 * line before and after the data. Decode reads a file line by line, decodes each line on its own
 * and appends the bytes to the output.
 */
using System;
using System.Text;
using System.IO;

namespace PridaTix
{
    /// <summary>
    /// Преобразует файлы в MIME base64
    /// </summary>
    public class Base64MIME
    {
        /// <summary>
        /// Encode writes it as a line of its own before the data when it is not empty, and writes
        /// TextAfter the same way after the data.
        /// </summary>
        string TextBefore = "";
        string TextAfter = "";

        public Base64MIME(string Text1, string Text2)
        {
            TextBefore = Text1;
            TextAfter = Text2;
        }

        public void Encode(string inputFile, string outputFile)
        {
            using (FileStream sourceStream = File.Open(inputFile,
                FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (StreamWriter sWriter = new StreamWriter(outputFile, false, Encoding.ASCII))
                {

                    if(TextBefore.Length>0)
                        sWriter.WriteLine(TextBefore);

                    // 58368 is 57 × 1024, and 57 bytes make exactly one 76-character base64 line.
                    // Each full chunk therefore ends on a whole line, and padding can appear only
                    // in the last chunk.
                    byte[] buffer = new byte[58368];
                    int bytesRead;

                    while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        sWriter.WriteLine(Convert.ToBase64String(buffer, 0, bytesRead, Base64FormattingOptions.InsertLineBreaks));
                    }

                    if(TextAfter.Length>0)
                        sWriter.WriteLine(TextAfter);
                    
                    sWriter.Close();
                }

                sourceStream.Close();
            }
        }

        public void Decode(string inputFile, string outputFile)
        {
            using (StreamReader sReader = new StreamReader(inputFile, Encoding.ASCII, true))
            {
                using (FileStream outputStream = File.Create(outputFile))
                {
                    // Stops at the first empty line or at the end of the file. A line over 76
                    // characters throws, and the output file keeps whatever was already written to
                    // it.
                    string line = sReader.ReadLine();
                    while (!string.IsNullOrEmpty(line))
                    {
                        if (line.Length > 76)
                            throw new InvalidDataException("Invalid mime-format base64 file");

                        // Each line decodes alone because the lines Encode writes hold whole
                        // 4-character groups, and only the last line is padded.
                        byte[] outputBytes = Convert.FromBase64String(line);
                        outputStream.Write(outputBytes, 0, outputBytes.Length);
                        line = sReader.ReadLine();
                    }

                    outputStream.Close();
                }

                sReader.Close();
            }
        }
    }
}
