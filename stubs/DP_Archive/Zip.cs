// Replacement for the DP_Archive zip library (not served): password-protected zip writing and
// reading on top of SharpZipLib, only the members PridaTix uses.
using System.Collections;
using System.IO;
using SharpZip = ICSharpCode.SharpZipLib.Zip;

namespace DP_Archive
{
    internal static class DP_ArchiveMarker { }
}

namespace DP_Archive.Zip.Compression.Streams
{
    internal static class DP_ArchiveStreamsMarker { }
}

namespace DP_Archive.Core
{
    public static class StreamUtils
    {
        /// <summary>Copies source to its end into destination through buffer.</summary>
        public static void Copy(Stream source, Stream destination, byte[] buffer)
        {
            ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(source, destination, buffer);
        }
    }
}

namespace DP_Archive.Zip
{
    public class ZipEntry
    {
        internal readonly SharpZip.ZipEntry m_pEntry;

        /// <summary>An entry for a relative path inside the archive.</summary>
        public ZipEntry(string name)
        {
            m_pEntry = new SharpZip.ZipEntry(name);
        }

        internal ZipEntry(SharpZip.ZipEntry entry)
        {
            m_pEntry = entry;
        }

        public string Name
        {
            get { return m_pEntry.Name; }
        }

        public bool IsFile
        {
            get { return m_pEntry.IsFile; }
        }

        public bool IsCrypted
        {
            get { return m_pEntry.IsCrypted; }
        }
    }

    /// <summary>
    /// A deflate zip written to a stream, ZipCrypto-encrypted when a password is set. Finish
    /// writes the central directory; the base stream stays open until Close.
    /// </summary>
    public class ZipOutputStream : SharpZip.ZipOutputStream
    {
        public ZipOutputStream(Stream baseStream) : base(baseStream)
        {
        }

        public void PutNextEntry(ZipEntry entry)
        {
            base.PutNextEntry(entry.m_pEntry);
        }
    }

    /// <summary>A zip archive read from a stream; enumerating it gives its entries.</summary>
    public class ZipFile : IEnumerable
    {
        private readonly SharpZip.ZipFile m_pFile;

        public ZipFile(Stream stream)
        {
            m_pFile = new SharpZip.ZipFile(stream);
        }

        public string Password
        {
            set { m_pFile.Password = value; }
        }

        /// <summary>Whether Close also closes the stream (true by default).</summary>
        public bool IsStreamOwner
        {
            set { m_pFile.IsStreamOwner = value; }
        }

        public long Count
        {
            get { return m_pFile.Count; }
        }

        /// <summary>The entry's decompressed (and decrypted) data; a wrong password throws "Invalid password".</summary>
        public Stream GetInputStream(ZipEntry entry)
        {
            return m_pFile.GetInputStream(entry.m_pEntry);
        }

        public void Close()
        {
            m_pFile.Close();
        }

        public IEnumerator GetEnumerator()
        {
            foreach (SharpZip.ZipEntry entry in m_pFile)
            {
                yield return new ZipEntry(entry);
            }
        }
    }
}
