// Replacement for the TNEF (winmail.dat) parser library (not served): reads the attachments of a
// TNEF file with MimeKit's TNEF reader and saves them under BasePath; only the members PridaTix uses.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using MimeKit;
using MimeKit.Tnef;

namespace TNEF
{
    public class TNEFParser
    {
        private const uint TnefSignature = 0x223E9F78;
        private readonly OrderedDictionary m_pAttachments = new OrderedDictionary();
        private byte[] m_pData;

        /// <summary>Whether progress is written to the console while parsing.</summary>
        public bool Verbose { get; set; }

        /// <summary>The folder that SaveAttachment writes relative file names to.</summary>
        public string BasePath { get; set; }

        /// <summary>Reads the file; false when it cannot be read or is not TNEF data.</summary>
        public bool OpenTNEFStream(string file)
        {
            m_pData = null;
            try
            {
                byte[] data = File.ReadAllBytes(file);
                if (data.Length < 4 || BitConverter.ToUInt32(data, 0) != TnefSignature) return false;
                m_pData = data;
                return true;
            }
            catch (Exception ex)
            {
                if (Verbose) Console.WriteLine("TNEF: " + ex.Message);
                return false;
            }
        }

        /// <summary>Parses the opened data and collects its attachments; false on a parse error.</summary>
        public bool Parse()
        {
            m_pAttachments.Clear();
            if (m_pData == null) return false;
            try
            {
                TnefPart tnef = new TnefPart();
                tnef.Content = new MimeContent(new MemoryStream(m_pData, false));
                foreach (MimeEntity entity in tnef.ExtractAttachments())
                {
                    MimePart part = entity as MimePart;
                    if (part == null || part.Content == null || !part.IsAttachment) continue;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        part.Content.DecodeTo(ms);
                        string name = string.IsNullOrEmpty(part.FileName) ? "attachment" + (m_pAttachments.Count + 1) + ".dat" : part.FileName;
                        m_pAttachments.Add(m_pAttachments.Count, new TNEFAttachment(name, ms.ToArray()));
                        if (Verbose) Console.WriteLine("TNEF attachment: " + name);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                if (Verbose) Console.WriteLine("TNEF: " + ex.Message);
                return false;
            }
        }

        /// <summary>The attachments found by Parse, in file order, each value a TNEFAttachment.</summary>
        public IDictionary Attachments()
        {
            return m_pAttachments;
        }

        /// <summary>Writes the attachment to fileName (relative names go under BasePath).</summary>
        public bool SaveAttachment(TNEFAttachment attachment, string fileName)
        {
            try
            {
                File.WriteAllBytes(Path.Combine(BasePath ?? "", fileName), attachment.Data);
                return true;
            }
            catch (Exception ex)
            {
                if (Verbose) Console.WriteLine("TNEF: " + ex.Message);
                return false;
            }
        }
    }

    public class TNEFAttachment
    {
        public TNEFAttachment()
        {
            FileName = "";
            Data = new byte[0];
        }

        internal TNEFAttachment(string fileName, byte[] data)
        {
            FileName = fileName;
            Data = data;
        }

        /// <summary>The attachment's file name as stored in the TNEF data.</summary>
        public string FileName { get; private set; }

        internal byte[] Data { get; private set; }
    }
}
