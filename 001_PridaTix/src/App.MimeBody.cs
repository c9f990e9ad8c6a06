using System;
using System.IO;
using DP_Email.Net.MIME;

namespace PridaTix
{
    public partial class App
    {
        /// <summary>
        /// Writes the decoded data of a MIME body to a file: a single part without its transfer
        /// encoding (a forwarded letter in a text body becomes an .eml file), an embedded message
        /// as the whole message. Callers test whether the file exists afterwards, so a failure
        /// leaves no file behind.
        /// </summary>
        public static void MimeBodyToFile(MIME_b body, string fileName)
        {
            if (body == null || string.IsNullOrEmpty(fileName)) return;
            try
            {
                using (Stream data = body.GetDataStream())
                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    data.CopyTo(fs);
                }
            }
            catch (Exception ex)
            {
                if (DebugMode) DebugMsg("СОБЫТИЕ №2619:   " + ex.Message);
                WaitForDeleteFile(fileName);
            }
        }
    }
}
