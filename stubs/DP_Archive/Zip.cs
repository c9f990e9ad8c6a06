// Replacement for the DP_Archive zip library (not served): password-protected zip writing and
// reading on top of SharpZipLib, only the members PridaTix uses.
using System;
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

    /// <summary>A deflate zip written to a stream, ZipCrypto-encrypted when a password is set.</summary>
    public class ZipOutputStream : Stream
    {
        private readonly SharpZip.ZipOutputStream m_pStream;

        public ZipOutputStream(Stream baseStream)
        {
            m_pStream = new SharpZip.ZipOutputStream(baseStream);
        }

        public string Password
        {
            set { m_pStream.Password = value; }
        }

        /// <summary>Compression level 0 (store) to 9 (best).</summary>
        public void SetLevel(int level)
        {
            m_pStream.SetLevel(level);
        }

        public void PutNextEntry(ZipEntry entry)
        {
            m_pStream.PutNextEntry(entry.m_pEntry);
        }

        public void CloseEntry()
        {
            m_pStream.CloseEntry();
        }

        /// <summary>Writes the central directory; the base stream stays open until Close.</summary>
        public void Finish()
        {
            m_pStream.Finish();
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return m_pStream.CanWrite; }
        }

        public override long Length
        {
            get { return m_pStream.Length; }
        }

        public override long Position
        {
            get { return m_pStream.Position; }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_pStream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            m_pStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) m_pStream.Dispose();
            base.Dispose(disposing);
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
