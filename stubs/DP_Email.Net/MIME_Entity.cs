// Replacement for the DP_Email mail library (not served): MIME entities on top of MimeKit, only the
// members PridaTix uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;

namespace DP_Email.Net.MIME
{
    /// <summary>
    /// A MIME entity: header fields and a body. In MimeKit the two are one object (the body node),
    /// so the disposition and Content-ID given before the body are kept and applied when the body
    /// is attached.
    /// </summary>
    public class MIME_Entity : IDisposable
    {
        internal static readonly Encoding Utf8Lenient = new UTF8Encoding(false, false);

        internal MIME_b m_pBody;
        internal Encoding m_pCharset;
        private MIME_h_ContentDisposition m_pDisposition;
        private string m_ContentID;
        private MIME_h_Collection m_pHeader;

        public MIME_Entity()
        {
        }

        internal MIME_Entity(MimeEntity node, Encoding charset)
        {
            m_pCharset = charset;
            if (node != null) MIME_b.Wrap(node, this);
        }

        /// <summary>The MimeKit node holding this entity's content headers and content.</summary>
        internal virtual MimeEntity Node
        {
            get { return m_pBody == null ? null : m_pBody.Node; }
        }

        /// <summary>The charset used to turn raw header bytes into text.</summary>
        internal Encoding TextCharset
        {
            get { return m_pCharset ?? Utf8Lenient; }
        }

        public virtual MIME_b Body
        {
            get { return m_pBody; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                m_pBody = value;
                value.m_pEntity = this;
                if (m_pDisposition != null) value.Node.ContentDisposition = m_pDisposition.Value;
                if (m_ContentID != null) value.Node.ContentId = m_ContentID;
            }
        }

        public MIME_h_Collection Header
        {
            get { return m_pHeader ?? (m_pHeader = new MIME_h_Collection(this)); }
        }

        public MIME_h_ContentType ContentType
        {
            get { return Node == null ? null : new MIME_h_ContentType(Node.ContentType); }
        }

        public MIME_h_ContentDisposition ContentDisposition
        {
            get
            {
                if (Node == null) return m_pDisposition;
                return Node.ContentDisposition == null ? null : new MIME_h_ContentDisposition(Node.ContentDisposition);
            }
            set
            {
                m_pDisposition = value;
                if (Node != null) Node.ContentDisposition = value == null ? null : value.Value;
            }
        }

        /// <summary>The Content-ID with its angle brackets, e.g. "&lt;pic.png@0000002&gt;".</summary>
        public string ContentID
        {
            get { return Bracketed(Node == null ? m_ContentID : Node.ContentId); }
            set
            {
                m_ContentID = Unbracketed(value);
                if (Node != null) Node.ContentId = m_ContentID;
            }
        }

        /// <summary>The Content-Transfer-Encoding value as written, or null.</summary>
        public string ContentTransferEncoding
        {
            get
            {
                string value = Node == null ? null : Node.Headers[HeaderId.ContentTransferEncoding];
                return value == null ? null : value.Trim();
            }
        }

        /// <summary>The header list that Header.Add writes to.</summary>
        internal virtual HeaderList HeaderList
        {
            get
            {
                if (Node == null) throw new InvalidOperationException("The entity has no body yet.");
                return Node.Headers;
            }
        }

        /// <summary>Every header field of the entity, in order.</summary>
        internal virtual IEnumerable<MimeKit.Header> AllHeaders()
        {
            return Node == null ? Enumerable.Empty<MimeKit.Header>() : Node.Headers;
        }

        /// <summary>The raw header block, one "Name: value" per line.</summary>
        internal virtual string HeaderText()
        {
            return Node == null ? "" : WrittenText(ms => Node.Headers.WriteTo(FormatOptions.Default, ms));
        }

        /// <summary>The header block, an empty line and the body as written.</summary>
        public override string ToString()
        {
            return Node == null ? "" : WrittenText(ms => Node.WriteTo(FormatOptions.Default, ms));
        }

        /// <summary>What write puts into a stream, read back as text in TextCharset.</summary>
        internal string WrittenText(Action<Stream> write)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                write(ms);
                return TextCharset.GetString(ms.ToArray());
            }
        }

        /// <summary>An id such as a Content-ID in its angle brackets; null or "" gives null.</summary>
        internal static string Bracketed(string id)
        {
            return string.IsNullOrEmpty(id) ? null : "<" + id + ">";
        }

        /// <summary>An id without surrounding spaces and angle brackets; null stays null.</summary>
        internal static string Unbracketed(string id)
        {
            return id == null ? null : id.Trim().TrimStart('<').TrimEnd('>');
        }

        public virtual void Dispose()
        {
            IDisposable node = Node as IDisposable;
            if (node != null) node.Dispose();
        }
    }

    /// <summary>A MIME message entity; its one member used here builds attachment entities.</summary>
    public class MIME_Message : MIME_Entity
    {
        internal MIME_Message()
        {
        }

        /// <summary>
        /// Builds an attachment entity from a file: content type from the extension, disposition
        /// attachment with the file name, base64. The file is read now, so it is not held open;
        /// a file that cannot be read (for example locked) throws.
        /// </summary>
        public static MIME_Entity CreateAttachment(string file)
        {
            MimePart part = new MimePart(MimeTypes.GetMimeType(file));
            part.ContentDisposition = new ContentDisposition(MimeKit.ContentDisposition.Attachment);
            part.FileName = Path.GetFileName(file);
            MIME_Entity entity = new MIME_Entity(part, null);
            ((MIME_b_SinglepartBase)entity.Body).SetDataFromFile(file, MIME_TransferEncodings.Base64);
            return entity;
        }
    }

    public static class MIME_Utils
    {
        /// <summary>A new unique Message-ID, with its angle brackets.</summary>
        public static string CreateMessageID()
        {
            return "<" + MimeKit.Utils.MimeUtils.GenerateMessageId() + ">";
        }
    }

    public static class MIME_MediaTypes
    {
        public static class Text
        {
            public const string plain = "text/plain";
            public const string html = "text/html";
        }

        public static class Multipart
        {
            public const string alternative = "multipart/alternative";
            public const string mixed = "multipart/mixed";
        }

        public static class Image
        {
            public const string jpeg = "image/jpeg";
            public const string gif = "image/gif";
            public const string tiff = "image/tiff";
        }
    }

    public static class MIME_TransferEncodings
    {
        public const string Base64 = "base64";
    }

    public static class MIME_DispositionTypes
    {
        public const string Inline = "inline";
    }
}
