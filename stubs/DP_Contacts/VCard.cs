// Stand-in for the DP_Contacts library (not served): only the members PridaTix uses.
// vCard import (2.1 and 3.0) and vCard 2.1 export of contacts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DP_Contacts
{
    internal static class VCard
    {
        private static readonly string[][] TelTypes =
        {
            new[] { "WORK", Labels.Business }, new[] { "HOME", Labels.Personal }, new[] { "VOICE", Labels.Voice },
            new[] { "FAX", Labels.Fax }, new[] { "CELL", Labels.Cellular }, new[] { "PREF", Labels.Preferred }
        };

        public static List<Contact> Read(TextReader reader)
        {
            List<Contact> contacts = new List<Contact>();
            Contact contact = null;
            foreach (string line in Unfold(reader))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string[] head = line.Substring(0, colon).Split(';');
                string name = head[0].Substring(head[0].IndexOf('.') + 1).ToUpperInvariant();
                HashSet<string> types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string encoding = "", charset = "", valueKind = "";
                foreach (string p in head.Skip(1))
                {
                    int eq = p.IndexOf('=');
                    string key = eq < 0 ? "TYPE" : p.Substring(0, eq).Trim().ToUpperInvariant();
                    string val = eq < 0 ? p.Trim() : p.Substring(eq + 1).Trim();
                    if (key == "ENCODING" || (key == "TYPE" && (val.ToUpperInvariant() == "QUOTED-PRINTABLE" || val.ToUpperInvariant() == "BASE64"))) encoding = val.ToUpperInvariant();
                    else if (key == "CHARSET") charset = val;
                    else if (key == "VALUE") valueKind = val.ToUpperInvariant();
                    else if (key == "TYPE") types.UnionWith(val.Split(',').Select(t => t.Trim()));
                }
                string raw = line.Substring(colon + 1);
                if (name == "BEGIN" && raw.Trim().ToUpperInvariant() == "VCARD")
                {
                    contact = Contact.CreateNew(null);
                    continue;
                }
                if (contact == null) continue;
                if (name == "END")
                {
                    if (contact.Names.Count == 0 && contact.EmailAddresses.Count > 0) contact.Names.Default = contact.EmailAddresses.Default.Address;
                    contacts.Add(contact);
                    contact = null;
                    continue;
                }
                if (name == "PHOTO")
                {
                    if (valueKind == "URL" || valueKind == "URI") contact.Photo = new Photo(null, null, raw.Trim());
                    else if (encoding == "BASE64" || encoding == "B") contact.Photo = new Photo(Convert.FromBase64String(raw.Trim()), "image/" + (types.FirstOrDefault() ?? "jpeg").ToLowerInvariant(), null);
                    continue;
                }
                string[] parts = Split(encoding == "QUOTED-PRINTABLE" ? DecodeQP(raw, charset) : raw);
                Apply(contact, name, types, parts);
            }
            return contacts;
        }

        private static void Apply(Contact contact, string name, HashSet<string> types, string[] parts)
        {
            Func<int, string> part = i => i < parts.Length ? parts[i].Trim() : "";
            bool preferred = types.Contains("PREF");
            switch (name)
            {
                case "FN":
                    Name fn = contact.Names.Default;
                    fn.FormattedName = part(0);
                    contact.Names.Default = fn;
                    break;
                case "N":
                    Name n = contact.Names.Default;
                    n.FamilyName = part(0);
                    n.GivenName = part(1);
                    n.Suffix = part(4);
                    if (n.FormattedName.Length == 0) n.FormattedName = string.Join(" ", new[] { n.GivenName, n.FamilyName }.Where(s => s.Length > 0));
                    contact.Names.Default = n;
                    break;
                case "EMAIL":
                    EmailAddress email = part(0);
                    if (preferred) email.LabelList.Add(Labels.Preferred);
                    if (email.Address.Length > 0) contact.EmailAddresses.Add(email);
                    break;
                case "TEL":
                    PhoneNumber phone = new PhoneNumber { Number = part(0) };
                    foreach (string[] t in TelTypes.Where(t => types.Contains(t[0])))
                    {
                        phone.LabelList.Add(t[1]);
                    }
                    if (!types.Contains("FAX") && !types.Contains("CELL") && !types.Contains("VOICE")) phone.LabelList.Add(Labels.Voice);
                    contact.PhoneNumbers.Add(phone);
                    break;
                case "ADR":
                    PhysicalAddress address = new PhysicalAddress { Street = part(2) };
                    if (types.Contains("WORK")) address.LabelList.Add(Labels.Business);
                    if (types.Contains("HOME")) address.LabelList.Add(Labels.Personal);
                    contact.Addresses.Add(address);
                    break;
                case "ORG":
                    Position job = contact.Positions.Default;
                    job.Company = part(0);
                    job.Department = part(1);
                    if (job.LabelList.Count == 0) job.LabelList.Add(Labels.Business);
                    contact.Positions.Default = job;
                    break;
            }
        }

        // Joins folded lines: a line starting with blank continues the one before, and a
        // quoted-printable line ending in '=' goes on in the next line.
        private static IEnumerable<string> Unfold(TextReader reader)
        {
            string current = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (current != null && line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    current += line.Substring(1);
                    continue;
                }
                if (current != null && current.EndsWith("=") && current.ToUpperInvariant().Contains("QUOTED-PRINTABLE"))
                {
                    current = current.Substring(0, current.Length - 1) + line;
                    continue;
                }
                if (current != null) yield return current;
                current = line;
            }
            if (current != null) yield return current;
        }

        // Splits a structured value at unescaped ';' and removes the vCard escapes.
        private static string[] Split(string value)
        {
            List<string> parts = new List<string>();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    char next = value[++i];
                    sb.Append(next == 'n' || next == 'N' ? "\r\n" : next.ToString());
                }
                else if (c == ';')
                {
                    parts.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }
            parts.Add(sb.ToString());
            return parts.ToArray();
        }

        private static string DecodeQP(string value, string charset)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                int hex;
                if (value[i] == '=' && i + 2 < value.Length && int.TryParse(value.Substring(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out hex))
                {
                    bytes.Add((byte)hex);
                    i += 2;
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
                }
            }
            Encoding encoding = Encoding.UTF8;
            try
            {
                if (charset.Length > 0) encoding = Encoding.GetEncoding(charset);
            }
            catch (ArgumentException)
            {
            }
            return encoding.GetString(bytes.ToArray());
        }

        public static string Write(Contact contact)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("BEGIN:VCARD\r\nVERSION:2.1\r\n");
            Name name = contact.Names.Default;
            Line(sb, "N", name.FamilyName, name.GivenName, "", "", name.Suffix);
            Line(sb, "FN", name.FormattedName);
            Position job = contact.Positions.Default;
            if (!job.IsEmpty)
            {
                Line(sb, "ORG", job.Company, job.Department);
            }
            foreach (PhoneNumber phone in contact.PhoneNumbers)
            {
                Line(sb, "TEL" + string.Concat(TelTypes.Where(t => phone.HasLabels(new[] { t[1] })).Select(t => ";" + t[0])), phone.Number);
            }
            foreach (PhysicalAddress address in contact.Addresses)
            {
                string type = address.HasLabels(new[] { Labels.Business }) ? ";WORK" : address.HasLabels(new[] { Labels.Personal }) ? ";HOME" : "";
                Line(sb, "ADR" + type, "", "", address.Street);
            }
            EmailAddress preferred = contact.EmailAddresses.Default;
            foreach (EmailAddress email in contact.EmailAddresses)
            {
                Line(sb, "EMAIL" + (email.Address == preferred.Address ? ";PREF" : "") + ";INTERNET", email.Address);
            }
            Photo photo = contact.Photo;
            if (photo.Data != null)
            {
                string type = (photo.ContentType ?? "image/jpeg").Substring((photo.ContentType ?? "image/jpeg").IndexOf('/') + 1).ToUpperInvariant();
                sb.Append("PHOTO;TYPE=" + type + ";ENCODING=BASE64:\r\n");
                string data = Convert.ToBase64String(photo.Data);
                for (int i = 0; i < data.Length; i += 72)
                {
                    sb.Append(' ').Append(data.Substring(i, Math.Min(72, data.Length - i))).Append("\r\n");
                }
                sb.Append("\r\n");
            }
            else if (photo.Url != null)
            {
                Line(sb, "PHOTO;VALUE=URL", photo.Url);
            }
            sb.Append("REV:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'") + "\r\n");
            sb.Append("END:VCARD\r\n");
            return sb.ToString();
        }

        // One property; text that is not plain ASCII is written as UTF-8 quoted-printable.
        private static void Line(StringBuilder sb, string property, params string[] values)
        {
            string value = string.Join(";", values.Select(v => (v ?? "").Replace("\\", "\\\\").Replace(";", "\\;")));
            if (value.Replace(";", "").Length == 0) return;
            if (value.All(c => c >= ' ' && c < 127))
            {
                sb.Append(property).Append(':').Append(value).Append("\r\n");
                return;
            }
            sb.Append(property).Append(";CHARSET=UTF-8;ENCODING=QUOTED-PRINTABLE:");
            int column = property.Length + 43;
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                string chunk = b >= 33 && b < 127 && b != '=' ? ((char)b).ToString() : "=" + b.ToString("X2");
                if (column + chunk.Length > 75)
                {
                    sb.Append("=\r\n");
                    column = 0;
                }
                sb.Append(chunk);
                column += chunk.Length;
            }
            sb.Append("\r\n");
        }
    }
}
