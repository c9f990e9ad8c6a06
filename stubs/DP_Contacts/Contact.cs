// Stand-in for the DP_Contacts library (not served): only the members PridaTix uses.
// One contact = one ".contact" XML file (Windows Contacts schema) in an address-book folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DP_Contacts
{
    public class Contact : IDisposable
    {
        private static readonly XNamespace C = ContactValue.C;
        private static readonly XNamespace Ext = "urn:dp-contacts:extended";
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        internal XDocument Document { get; private set; }
        internal ContactManager Manager { get; set; }

        /// <summary>Full path of the backing .contact file; null until the contact is first committed.</summary>
        public string Path { get; internal set; }

        internal Contact(XDocument document, string path, ContactManager manager)
        {
            Document = document;
            Path = path;
            Manager = manager;
        }

        internal static Contact CreateNew(ContactManager manager)
        {
            XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(C + "contact", new XAttribute(XNamespace.Xmlns + "c", C.NamespaceName), new XAttribute(C + "Version", "1"),
                    new XElement(C + "CreationDate", DateTime.UtcNow.ToString(TimeFormat)),
                    new XElement(C + "Extended"),
                    new XElement(C + "ContactIDCollection",
                        new XElement(C + "ContactID", new XAttribute(C + "ElementID", Guid.NewGuid().ToString()),
                            new XElement(C + "Value", Guid.NewGuid().ToString())))));
            return new Contact(doc, null, manager);
        }

        internal static Contact Load(string path, ContactManager manager)
        {
            XDocument doc = XDocument.Load(path);
            if (doc.Root == null || doc.Root.Name != C + "contact")
            {
                throw new InvalidDataException("Not a contact file: " + path);
            }
            return new Contact(doc, path, manager);
        }

        internal Contact Copy(ContactManager manager)
        {
            return new Contact(new XDocument(Document), null, manager);
        }

        public ContactValueCollection<Name> Names
        {
            get { return new ContactValueCollection<Name>(this, "NameCollection", "Name"); }
        }

        public ContactValueCollection<EmailAddress> EmailAddresses
        {
            get { return new ContactValueCollection<EmailAddress>(this, "EmailAddressCollection", "EmailAddress"); }
        }

        public ContactValueCollection<PhoneNumber> PhoneNumbers
        {
            get { return new ContactValueCollection<PhoneNumber>(this, "PhoneNumberCollection", "PhoneNumber"); }
        }

        public ContactValueCollection<PhysicalAddress> Addresses
        {
            get { return new ContactValueCollection<PhysicalAddress>(this, "PhysicalAddressCollection", "PhysicalAddress"); }
        }

        public ContactValueCollection<Position> Positions
        {
            get { return new ContactValueCollection<Position>(this, "PositionCollection", "Position"); }
        }

        /// <summary>The contact's picture; a UserTile with no image when the contact has none.</summary>
        public UserTile UserTile
        {
            get { return new UserTile(Photo); }
        }

        // The photo labelled UserTile (or the first photo): inline data or a URL.
        internal Photo Photo
        {
            get
            {
                XElement photo = PhotoElement();
                if (photo == null) return default(Photo);
                XElement value = photo.Element(C + "Value");
                XElement url = photo.Element(C + "Url");
                if (value != null && value.Value.Trim().Length > 0)
                {
                    XAttribute type = value.Attribute(C + "ContentType");
                    try
                    {
                        return new Photo(Convert.FromBase64String(value.Value.Trim()), type != null ? type.Value : "image/jpeg", null);
                    }
                    catch (FormatException)
                    {
                        return default(Photo);
                    }
                }
                return url != null && url.Value.Trim().Length > 0 ? new Photo(null, null, url.Value.Trim()) : default(Photo);
            }
            set
            {
                XElement old = PhotoElement();
                if (old != null) old.Remove();
                if (value.Equals(default(Photo))) return;
                XElement coll = RootElement("PhotoCollection");
                XElement photo = new XElement(C + "Photo", new XAttribute(C + "ElementID", Guid.NewGuid().ToString()));
                if (value.Data != null)
                {
                    photo.Add(new XElement(C + "Value", new XAttribute(C + "ContentType", value.ContentType ?? "image/jpeg"), Convert.ToBase64String(value.Data)));
                }
                else
                {
                    photo.Add(new XElement(C + "Url", value.Url));
                }
                photo.Add(new XElement(C + "LabelCollection", new XElement(C + "Label", Labels.UserTile)));
                coll.Add(photo);
            }
        }

        // The root's first child element of that name; a new empty one is added at the end when
        // there is none.
        internal XElement RootElement(string name)
        {
            XElement element = Document.Root.Element(C + name);
            if (element == null)
            {
                element = new XElement(C + name);
                Document.Root.Add(element);
            }
            return element;
        }

        private XElement PhotoElement()
        {
            XElement coll = Document.Root.Element(C + "PhotoCollection");
            if (coll == null) return null;
            List<XElement> photos = coll.Elements(C + "Photo").ToList();
            return photos.FirstOrDefault(p => p.Descendants(C + "Label").Any(l => l.Value.Trim() == Labels.UserTile)) ?? photos.FirstOrDefault();
        }

        // The certificate number the program keeps with a contact ("" when none).
        internal string CertID
        {
            get
            {
                XElement ext = Document.Root.Element(C + "Extended");
                XElement cert = ext == null ? null : ext.Element(Ext + "CertID");
                return cert == null ? "" : cert.Value;
            }
            set
            {
                XElement ext = RootElement("Extended");
                XElement cert = ext.Element(Ext + "CertID");
                if (cert != null) cert.Remove();
                if (!string.IsNullOrEmpty(value)) ext.Add(new XElement(Ext + "CertID", value));
            }
        }

        /// <summary>
        /// Writes the contact to its file. A new contact of a manager gets a file in the manager's
        /// root, named after its e-mail address (else its name).
        /// </summary>
        public void CommitChanges()
        {
            if (Path == null)
            {
                if (Manager == null)
                {
                    throw new InvalidOperationException("The contact belongs to no address book; add it with ContactManager.AddContact.");
                }
                Path = Manager.NewContactPath(this);
            }
            RootElement("ModificationDate").Value = DateTime.UtcNow.ToString(TimeFormat);
            string temp = Path + ".tmp";
            Document.Save(temp);
            if (File.Exists(Path)) File.Replace(temp, Path, null);
            else File.Move(temp, Path);
        }

        /// <summary>Reads every vCard in the text (vCard 2.1 and 3.0) into contacts that belong to no folder yet.</summary>
        public static ICollection<Contact> CreateFromVCard(TextReader reader)
        {
            return VCard.Read(reader);
        }

        /// <summary>Adds the contact as a vCard 2.1 to the end of the file, so that one file can hold several contacts.</summary>
        public static void SaveToVCard21(Contact contact, string path)
        {
            File.AppendAllText(path, VCard.Write(contact), System.Text.Encoding.ASCII);
        }

        // A contact holds no open file or handle: the XML is read whole and written on commit.
        public void Dispose()
        {
            Manager = null;
        }

        public override string ToString()
        {
            return Names.Default.FormattedName;
        }
    }
}
