// Replacement for the DP_Email mail library (not served): the RFC 822 message on top of MimeKit's
// MimeMessage, only the members PridaTix uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DP_Email.Net.MIME;
using MimeKit;

namespace DP_Email.Net.Mail
{
    public class Mail_Message : MIME_Message
    {
        private static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);
        private readonly MimeMessage m_pMessage;

        /// <summary>An empty message: only the fields set afterwards are written.</summary>
        public Mail_Message()
        {
            m_pMessage = new MimeMessage();
            m_pMessage.Headers.Clear();
        }

        private Mail_Message(MimeMessage message, Encoding charset)
        {
            m_pMessage = message;
            m_pCharset = charset;
            if (message.Body != null) MIME_b.Wrap(message.Body, this);
        }

        /// <summary>Parses raw message bytes; a NUL-padded or cut-off tail is tolerated.</summary>
        public static Mail_Message ParseFromByte(byte[] data)
        {
            return Parse(data, null);
        }

        /// <summary>
        /// Parses raw message bytes; charset decodes raw 8-bit header text and text bodies that
        /// name no charset.
        /// </summary>
        public static Mail_Message ParseFromByte(byte[] data, Encoding charset)
        {
            return Parse(data, charset);
        }

        /// <summary>Parses an .eml file; the file is read at once and not held open.</summary>
        public static Mail_Message ParseFromFile(string file)
        {
            return Parse(File.ReadAllBytes(file), null);
        }

        public static Mail_Message ParseFromFile(string file, Encoding charset)
        {
            return Parse(File.ReadAllBytes(file), charset);
        }

        private static Mail_Message Parse(byte[] data, Encoding charset)
        {
            if (data == null) throw new ArgumentNullException("data");
            int length = data.Length;
            while (length > 0 && data[length - 1] == 0) length--;
            ParserOptions options = ParserOptions.Default.Clone();
            options.CharsetEncoding = charset ?? Encoding.UTF8;
            using (MemoryStream ms = new MemoryStream(data, 0, length, false))
            {
                return new Mail_Message(MimeMessage.Load(options, ms), charset);
            }
        }

        internal override MimeEntity Node
        {
            get { return m_pMessage.Body; }
        }

        public override MIME_b Body
        {
            get { return m_pBody; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                m_pMessage.Body = value.Node;
                m_pBody = value;
                value.m_pEntity = this;
            }
        }

        /// <summary>
        /// The decoded subject, or null when there is none. Without a charset given, raw 8-bit
        /// text that is not UTF-8 comes back with U+FFFD marks, so callers can re-parse it with
        /// the right charset.
        /// </summary>
        public string Subject
        {
            get
            {
                MimeKit.Header header = m_pMessage.Headers.FirstOrDefault(h => h.Id == HeaderId.Subject);
                if (header == null) return null;
                if (m_pCharset == null)
                {
                    try
                    {
                        Utf8Strict.GetString(header.RawValue);
                    }
                    catch (DecoderFallbackException)
                    {
                        return Utf8Lenient.GetString(header.RawValue).Trim();
                    }
                }
                return m_pMessage.Subject;
            }
            // The value comes already RFC 2047-encoded and is written as it is.
            set { m_pMessage.Subject = value; }
        }

        /// <summary>The Date field in local time; a missing or unreadable date throws.</summary>
        public DateTime Date
        {
            get
            {
                if (!m_pMessage.Headers.Contains(HeaderId.Date)) throw new FormatException("The message has no Date field.");
                if (m_pMessage.Date == DateTimeOffset.MinValue) throw new FormatException("The Date field cannot be read.");
                return m_pMessage.Date.LocalDateTime;
            }
            set { m_pMessage.Date = new DateTimeOffset(value); }
        }

        /// <summary>The Message-ID with its angle brackets.</summary>
        public string MessageID
        {
            get { return Bracketed(m_pMessage.MessageId); }
            set { m_pMessage.MessageId = Unbracketed(value); }
        }

        public string MimeVersion
        {
            get { return m_pMessage.Headers[HeaderId.MimeVersion]; }
            set { m_pMessage.Headers[HeaderId.MimeVersion] = value; }
        }

        public Mail_t_MailboxList From
        {
            get { return new Mail_t_MailboxList(m_pMessage.From); }
            set { Assign(m_pMessage.From, value); }
        }

        /// <summary>The recipients; assigning an empty list removes the field.</summary>
        public Mail_t_AddressList To
        {
            get { return new Mail_t_AddressList(m_pMessage.To); }
            set { Assign(m_pMessage.To, value); }
        }

        public Mail_t_AddressList Cc
        {
            get { return new Mail_t_AddressList(m_pMessage.Cc); }
            set { Assign(m_pMessage.Cc, value); }
        }

        public Mail_t_AddressList Bcc
        {
            get { return new Mail_t_AddressList(m_pMessage.Bcc); }
            set { Assign(m_pMessage.Bcc, value); }
        }

        public Mail_t_AddressList ReplyTo
        {
            get { return new Mail_t_AddressList(m_pMessage.ReplyTo); }
        }

        /// <summary>The decoded text/plain body, or null.</summary>
        public string BodyText
        {
            get { return BodyOf(false); }
        }

        /// <summary>The decoded text/html body, or null.</summary>
        public string BodyHtmlText
        {
            get { return BodyOf(true); }
        }

        /// <summary>
        /// Every part that is not the letter's own text or HTML body: parts marked attachment,
        /// inline parts with a file name or Content-ID, and application, image, audio, video and
        /// message parts.
        /// </summary>
        public MIME_Entity[] Attachments
        {
            get
            {
                TextPart text = BodyPart(false), html = BodyPart(true);
                string[] types = { "application", "image", "audio", "video", "message" };
                return m_pMessage.BodyParts.Where(e => e != text && e != html && (e.IsAttachment || e.ContentId != null ||
                        (e is MimePart && ((MimePart)e).FileName != null) || types.Contains(e.ContentType.MediaType.ToLower())))
                    .Select(e => new MIME_Entity(e, m_pCharset)).ToArray();
            }
        }

        /// <summary>Every entity of the body tree, the body itself first.</summary>
        public MIME_Entity[] AllEntities
        {
            get
            {
                List<MIME_Entity> list = new List<MIME_Entity>();
                using (MimeIterator iterator = new MimeIterator(m_pMessage))
                {
                    while (iterator.MoveNext()) list.Add(new MIME_Entity(iterator.Current, m_pCharset));
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Writes the whole message to a file. wordEncoder is not used (callers pass null);
        /// non-ASCII parameters such as file names are written RFC 2047-encoded in charset.
        /// </summary>
        public void ToFile(string file, object wordEncoder, Encoding charset)
        {
            FormatOptions options = FormatOptions.Default.Clone();
            options.ParameterEncodingMethod = ParameterEncodingMethod.Rfc2047;
            options.NewLineFormat = NewLineFormat.Dos;
            foreach (MimeEntity part in m_pMessage.BodyParts)
            {
                EncodeParameters(part.ContentType.Parameters, charset);
                if (part.ContentDisposition != null) EncodeParameters(part.ContentDisposition.Parameters, charset);
            }
            m_pMessage.WriteTo(options, file);
        }

        internal override HeaderList HeaderList
        {
            get { return m_pMessage.Headers; }
        }

        internal override IEnumerable<MimeKit.Header> AllHeaders()
        {
            return m_pMessage.Body == null ? m_pMessage.Headers : m_pMessage.Headers.Concat(m_pMessage.Body.Headers);
        }

        internal override string HeaderText()
        {
            string text = WrittenText(ms => m_pMessage.WriteTo(FormatOptions.Default, ms, true));
            // The block ends with the empty line that separates it from the body; drop that.
            return text.EndsWith("\r\n\r\n") ? text.Substring(0, text.Length - 2) : text;
        }

        /// <summary>The whole message as text.</summary>
        public override string ToString()
        {
            return WrittenText(ms => m_pMessage.WriteTo(FormatOptions.Default, ms));
        }

        public override void Dispose()
        {
            m_pMessage.Dispose();
        }

        private string BodyOf(bool html)
        {
            TextPart part = BodyPart(html);
            if (part == null) return null;
            if (part.ContentType.Charset == null && m_pCharset != null) return part.GetText(m_pCharset);
            return part.Text;
        }

        /// <summary>The letter's own text/plain or text/html part, or null.</summary>
        private TextPart BodyPart(bool html)
        {
            return m_pMessage.BodyParts.OfType<TextPart>().FirstOrDefault(p => !p.IsAttachment && (html ? p.IsHtml : p.IsPlain));
        }

        /// <summary>
        /// Gives the field target the addresses of value (none when null) and binds value to the
        /// field, so that a later Add on value changes the message.
        /// </summary>
        private static void Assign(InternetAddressList target, Mail_t_List value)
        {
            InternetAddressList source = value == null ? null : value.m_pList;
            if (ReferenceEquals(target, source)) return;
            InternetAddress[] items = source == null ? new InternetAddress[0] : source.ToArray();
            target.Clear();
            target.AddRange(items);
            if (value != null) value.m_pList = target;
        }

        private static void EncodeParameters(ParameterList parameters, Encoding charset)
        {
            foreach (Parameter parameter in parameters)
            {
                if (parameter.Value == null || parameter.Value.All(c => c < 128)) continue;
                Encoding encoding = charset;
                if (encoding == null || encoding.GetString(encoding.GetBytes(parameter.Value)) != parameter.Value) encoding = Encoding.UTF8;
                parameter.EncodingMethod = ParameterEncodingMethod.Rfc2047;
                parameter.Encoding = encoding;
            }
        }
    }
}
