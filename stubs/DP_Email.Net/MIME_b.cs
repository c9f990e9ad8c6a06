// Replacement for the DP_Email mail library (not served): MIME bodies on top of MimeKit, only the
// members PridaTix uses.
using System;
using System.IO;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace DP_Email.Net.MIME
{
    /// <summary>A MIME body: the content of an entity, held as a MimeKit node.</summary>
    public class MIME_b
    {
        internal MimeEntity Node;
        internal MIME_Entity m_pEntity;

        internal MIME_b(MimeEntity node)
        {
            Node = node;
        }

        /// <summary>The entity that owns this body.</summary>
        public MIME_Entity Entity
        {
            get { return m_pEntity; }
        }

        /// <summary>"type/subtype", e.g. "text/plain".</summary>
        public string MediaType
        {
            get { return Node.ContentType.MimeType; }
        }

        /// <summary>
        /// The body's decoded data: a single part without its transfer encoding, an embedded
        /// message as the whole message, a multipart as its content without the entity header.
        /// </summary>
        public Stream GetDataStream()
        {
            MimePart part = Node as MimePart;
            if (part != null && part.Content != null) return part.Content.Open();
            MemoryStream ms = new MemoryStream();
            MessagePart message = Node as MessagePart;
            if (message != null && message.Message != null) message.Message.WriteTo(ms);
            else if (part == null) Node.WriteTo(ms, true);
            ms.Position = 0;
            return ms;
        }

        /// <summary>Wraps a parsed MimeKit node in the body class that matches it.</summary>
        internal static MIME_b Wrap(MimeEntity node, MIME_Entity owner)
        {
            MIME_b body;
            if (node is TextPart) body = new MIME_b_Text((TextPart)node);
            else if (node is MimePart) body = new MIME_b_SinglepartBase(node);
            else if (node is Multipart) body = new MIME_b_Multipart((Multipart)node);
            else body = new MIME_b(node);
            body.m_pEntity = owner;
            owner.m_pBody = body;
            return body;
        }

        internal static string SubType(string mediaType)
        {
            int slash = mediaType.IndexOf('/');
            return slash < 0 ? mediaType : mediaType.Substring(slash + 1);
        }

        internal static ContentEncoding ParseEncoding(string transferEncoding)
        {
            ContentEncoding encoding;
            if (transferEncoding == null || !MimeUtils.TryParse(transferEncoding, out encoding)) encoding = ContentEncoding.Base64;
            return encoding;
        }
    }

    /// <summary>A single-part body whose data is set from a file.</summary>
    public class MIME_b_SinglepartBase : MIME_b
    {
        internal MIME_b_SinglepartBase(MimeEntity node) : base(node)
        {
        }

        /// <summary>Reads the file now (it is not held open) and sets it as the encoded data.</summary>
        public void SetDataFromFile(string file, string transferEncoding)
        {
            byte[] data = File.ReadAllBytes(file);
            MimePart part = (MimePart)Node;
            part.Content = new MimeContent(new MemoryStream(data, false));
            part.ContentTransferEncoding = ParseEncoding(transferEncoding);
        }
    }

    public class MIME_b_Text : MIME_b_SinglepartBase
    {
        /// <summary>A text body of the given media type, e.g. "text/html".</summary>
        public MIME_b_Text(string mediaType) : base(new TextPart(SubType(mediaType)))
        {
        }

        internal MIME_b_Text(TextPart part) : base(part)
        {
        }

        /// <summary>Sets the text in the given charset (also written as the charset parameter).</summary>
        public void SetText(string transferEncoding, Encoding charset, string text)
        {
            TextPart part = (TextPart)Node;
            part.SetText(charset ?? Encoding.UTF8, text ?? "");
            part.ContentTransferEncoding = ParseEncoding(transferEncoding);
        }
    }

    public class MIME_b_Image : MIME_b_SinglepartBase
    {
        /// <summary>An image body of the given media type, e.g. "image/jpeg".</summary>
        public MIME_b_Image(string mediaType) : base(new MimePart(mediaType))
        {
        }
    }

    public class MIME_b_Multipart : MIME_b
    {
        private readonly MIME_EntityCollection m_pBodyParts;

        internal MIME_b_Multipart(Multipart node) : base(node)
        {
            m_pBodyParts = new MIME_EntityCollection(node);
        }

        internal MIME_b_Multipart(MIME_h_ContentType contentType) : this(NewMultipart(contentType))
        {
        }

        /// <summary>The child entities, in order.</summary>
        public MIME_EntityCollection BodyParts
        {
            get { return m_pBodyParts; }
        }

        private static Multipart NewMultipart(MIME_h_ContentType contentType)
        {
            Multipart multipart = new Multipart(contentType.Value.MediaSubtype);
            if (!string.IsNullOrEmpty(contentType.Param_Boundary)) multipart.Boundary = contentType.Param_Boundary;
            return multipart;
        }
    }

    public class MIME_b_MultipartAlternative : MIME_b_Multipart
    {
        public MIME_b_MultipartAlternative(MIME_h_ContentType contentType) : base(contentType)
        {
        }
    }

    public class MIME_b_MultipartMixed : MIME_b_Multipart
    {
        public MIME_b_MultipartMixed(MIME_h_ContentType contentType) : base(contentType)
        {
        }
    }

    /// <summary>The child entities of a multipart body.</summary>
    public class MIME_EntityCollection
    {
        private readonly Multipart m_pMultipart;

        internal MIME_EntityCollection(Multipart multipart)
        {
            m_pMultipart = multipart;
        }

        /// <summary>Appends an entity; its body must be set already.</summary>
        public void Add(MIME_Entity entity)
        {
            if (entity == null) throw new ArgumentNullException("entity");
            if (entity.Node == null) throw new ArgumentException("The entity has no body.", "entity");
            m_pMultipart.Add(entity.Node);
        }
    }
}
