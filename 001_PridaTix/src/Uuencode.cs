using System;
using System.IO;
using System.Text;

namespace PridaTix
{
    /// <summary>Decodes a uuencoded block with the decoder of part 004 (ElvaLia.UUEncode).</summary>
    public static class Uuencode
    {
        /// <summary>
        /// uuText: the lines after the "begin" line (with or without the "begin" and "end" lines);
        /// outFile: the file to write.
        /// </summary>
        public static void UUDecode(string uuText, string outFile)
        {
            if (string.IsNullOrEmpty(uuText) || string.IsNullOrEmpty(outFile)) return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(outFile));
            string name = Path.GetFileName(outFile);
            string text = uuText.Replace("\r\n", "\n").Trim('\n');
            if (!text.StartsWith("begin "))
            {
                text = "begin 644 " + name + "\n" + text;
            }
            else
            {
                // The name of the given begin line is replaced by the wanted file name.
                int eol = text.IndexOf('\n');
                text = "begin 644 " + name + (eol < 0 ? "" : text.Substring(eol));
            }
            // Without an end line the decoder never closes (flushes) the output file.
            text += "\nend\n";
            using (MemoryStream ms = new MemoryStream(Encoding.Default.GetBytes(text)))
            {
                new ElvaLia.UUEncode().Decode(ms, dir);
            }
        }
    }
}
