// Replacement for the DP_Email mail library (not served): MIME header fields on top of MimeKit,
// only the members PridaTix uses.
using System;
using System.Linq;
using MimeKit;
using MimeHeader = MimeKit.Header;

namespace DP_Email.Net.MIME
{
    /// <summary>One header field.</summary>
    public class MIME_h
    {
        private readonly MimeHeader m_pHeader;
        private readonly MIME_Entity m_pOwner;

        internal MIME_h(MimeHeader header, MIME_Entity owner)
        {
            m_pHeader = header;
            m_pOwner = owner;
        }

        /// <summary>The decoded value.</summary>
        public string ValueToString()
        {
            return m_pHeader.Value;
        }

        /// <summary>The raw field as written: "Name: value" with encoded-words left as they are.</summary>
        public override string ToString()
        {
            return m_pHeader.Field + ":" + m_pOwner.TextCharset.GetString(m_pHeader.RawValue);
        }
    }

    /// <summary>The header fields of an entity (for a message: the message and body fields).</summary>
    public class MIME_h_Collection
    {
        private readonly MIME_Entity m_pOwner;

        internal MIME_h_Collection(MIME_Entity owner)
        {
            m_pOwner = owner;
        }

        /// <summary>Adds a whole field line "Name: value"; a line that is not a field throws.</summary>
        public void Add(string field)
        {
            MimeHeader header;
            if (field == null || !MimeHeader.TryParse(field.TrimEnd('\r', '\n'), out header))
            {
                throw new ArgumentException("Invalid header field: '" + field + "'.", "field");
            }
            m_pOwner.HeaderList.Add(header);
        }

        /// <summary>The first field of that name (case-insensitive), or null.</summary>
        public MIME_h GetFirst(string name)
        {
            MimeHeader header = m_pOwner.AllHeaders().FirstOrDefault(h => string.Equals(h.Field, name, StringComparison.OrdinalIgnoreCase));
            return header == null ? null : new MIME_h(header, m_pOwner);
        }

        /// <summary>The raw header block, one "Name: value" per line.</summary>
        public override string ToString()
        {
            return m_pOwner.HeaderText();
        }
    }

    public class MIME_h_ContentType
    {
        internal readonly ContentType Value;

        /// <summary>A Content-Type of the given media type, e.g. "multipart/mixed".</summary>
        public MIME_h_ContentType(string mediaType)
        {
            Value = ContentType.Parse(mediaType);
        }

        internal MIME_h_ContentType(ContentType value)
        {
            Value = value;
        }

        public string Param_Boundary
        {
            get { return Value.Boundary; }
            set { Value.Boundary = value; }
        }

        public string Param_Charset
        {
            get { return Value.Charset; }
        }

        public string Param_Name
        {
            get { return Value.Name; }
        }

        public MIME_h_Parameter[] Parameters
        {
            get { return Value.Parameters.Select(p => new MIME_h_Parameter(p.Name, p.Value)).ToArray(); }
        }

        /// <summary>The "Content-Type: ..." line.</summary>
        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public class MIME_h_ContentDisposition
    {
        internal readonly ContentDisposition Value;

        /// <summary>A Content-Disposition of the given type, e.g. "inline".</summary>
        public MIME_h_ContentDisposition(string dispositionType)
        {
            Value = new ContentDisposition(dispositionType);
        }

        internal MIME_h_ContentDisposition(ContentDisposition value)
        {
            Value = value;
        }

        public string DispositionType
        {
            get { return Value.Disposition; }
        }

        public string Param_FileName
        {
            get { return Value.FileName; }
            set { Value.FileName = value; }
        }
    }

    public class MIME_h_Parameter
    {
        internal MIME_h_Parameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }
}
