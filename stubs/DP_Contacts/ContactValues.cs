// Stand-in for the DP_Contacts library (not served): only the members PridaTix uses.
// The value items of a contact (name, e-mail, phone, address, job) and their collections.
// A contact is one XML file in the Windows Contacts (.contact) schema; each item is one element
// of a "...Collection" element, its simple child elements are its fields, its labels say its role.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DP_Contacts
{
    internal static class Labels
    {
        public const string Business = "Business";
        public const string Personal = "Personal";
        public const string Voice = "Voice";
        public const string Fax = "Fax";
        public const string Cellular = "Cellular";
        public const string Preferred = "Preferred";
        public const string UserTile = "UserTile";
    }

    /// <summary>
    /// One item of a contact: named string fields plus labels.
    /// </summary>
    public abstract class ContactValue
    {
        internal static readonly XNamespace C = "http://schemas.microsoft.com/Contact";

        internal readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
        internal readonly List<string> LabelList = new List<string>();

        internal string Get(string key)
        {
            string value;
            return Fields.TryGetValue(key, out value) ? value : "";
        }

        internal void Set(string key, string value)
        {
            Fields[key] = value ?? "";
        }

        internal bool IsEmpty
        {
            get { return Fields.Where(f => f.Key != "Type").All(f => string.IsNullOrEmpty(f.Value)); }
        }

        internal bool HasLabels(string[] labels)
        {
            return labels.All(l => LabelList.Any(x => string.Equals(x, l, StringComparison.OrdinalIgnoreCase)));
        }

        internal void CopyFrom(ContactValue other)
        {
            Fields.Clear();
            foreach (KeyValuePair<string, string> kv in other.Fields)
            {
                Fields[kv.Key] = kv.Value;
            }
            LabelList.Clear();
            LabelList.AddRange(other.LabelList);
        }

        internal static T FromXml<T>(XElement item) where T : ContactValue, new()
        {
            T value = new T();
            foreach (XElement field in item.Elements())
            {
                if (field.Name.LocalName == "LabelCollection")
                {
                    value.LabelList.AddRange(field.Elements().Select(l => l.Value.Trim()));
                }
                else if (!field.HasElements)
                {
                    value.Fields[field.Name.LocalName] = field.Value;
                }
            }
            return value;
        }

        internal XElement ToXml(string itemName)
        {
            XElement item = new XElement(C + itemName, new XAttribute(C + "ElementID", Guid.NewGuid().ToString()));
            foreach (KeyValuePair<string, string> kv in Fields.Where(f => !string.IsNullOrEmpty(f.Value)))
            {
                item.Add(new XElement(C + kv.Key, kv.Value));
            }
            if (LabelList.Count > 0)
            {
                item.Add(new XElement(C + "LabelCollection", LabelList.Select(l => new XElement(C + "Label", l))));
            }
            return item;
        }
    }

    public class Name : ContactValue
    {
        public string FormattedName { get { return Get("FormattedName"); } set { Set("FormattedName", value); } }
        public string GivenName { get { return Get("GivenName"); } set { Set("GivenName", value); } }
        public string FamilyName { get { return Get("FamilyName"); } set { Set("FamilyName", value); } }
        public string Suffix { get { return Get("Suffix"); } set { Set("Suffix", value); } }

        public static implicit operator Name(string formattedName)
        {
            return new Name { FormattedName = formattedName };
        }

        // Two names are equal when they show the same formatted name.
        public static bool operator ==(Name a, Name b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return a.FormattedName == b.FormattedName;
        }

        public static bool operator !=(Name a, Name b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == (obj as Name);
        }

        public override int GetHashCode()
        {
            return FormattedName.GetHashCode();
        }

        public override string ToString()
        {
            return FormattedName;
        }
    }

    public class EmailAddress : ContactValue
    {
        public string Address { get { return Get("Address"); } set { Set("Address", value); Set("Type", "SMTP"); } }

        public static implicit operator EmailAddress(string address)
        {
            return new EmailAddress { Address = address };
        }

        public override string ToString()
        {
            return Address;
        }
    }

    public class PhoneNumber : ContactValue
    {
        public string Number { get { return Get("Number"); } set { Set("Number", value); } }

        public override string ToString()
        {
            return Number;
        }
    }

    public class PhysicalAddress : ContactValue
    {
        public string Street { get { return Get("Street"); } set { Set("Street", value); } }
    }

    public class Position : ContactValue
    {
        public string Company { get { return Get("Company"); } set { Set("Company", value); } }
        public string Department { get { return Get("Department"); } set { Set("Department", value); } }
    }

    /// <summary>
    /// The items of one kind in a contact, read from and written to its XML on every access.
    /// Default is the item labelled Preferred, else the first; an empty item when there is none.
    /// </summary>
    public class ContactValueCollection<T> : IEnumerable<T> where T : ContactValue, new()
    {
        private readonly Contact _contact;
        private readonly string _collection;
        private readonly string _item;

        internal ContactValueCollection(Contact contact, string collection, string item)
        {
            _contact = contact;
            _collection = collection;
            _item = item;
        }

        private List<XElement> Elements()
        {
            XElement coll = _contact.Document.Root.Element(ContactValue.C + _collection);
            return coll == null ? new List<XElement>() : coll.Elements(ContactValue.C + _item).ToList();
        }

        public int Count
        {
            get { return Elements().Count; }
        }

        public T this[int index]
        {
            get { return ContactValue.FromXml<T>(Elements()[index]); }
        }

        private static int DefaultIndex(List<T> items)
        {
            int preferred = items.FindIndex(i => i.HasLabels(new[] { Labels.Preferred }));
            return preferred >= 0 ? preferred : (items.Count > 0 ? 0 : -1);
        }

        public T Default
        {
            get
            {
                List<T> items = this.ToList();
                int index = DefaultIndex(items);
                return index >= 0 ? items[index] : new T();
            }
            set
            {
                if (value == null) return;
                List<T> items = this.ToList();
                int index = DefaultIndex(items);
                T item = new T();
                item.CopyFrom(value);
                if (index >= 0 && item.LabelList.Count == 0)
                {
                    item.LabelList.AddRange(items[index].LabelList);
                }
                Replace(index, item);
            }
        }

        internal int Find(string[] labels)
        {
            return this.ToList().FindIndex(i => i.HasLabels(labels));
        }

        // Puts the item at index (or appends it when index < 0); an empty item removes it.
        internal void Replace(int index, T item)
        {
            XElement coll = _contact.RootElement(_collection);
            XElement old = index >= 0 ? coll.Elements(ContactValue.C + _item).ElementAt(index) : null;
            XElement fresh = item.IsEmpty ? null : item.ToXml(_item);
            if (old != null)
            {
                if (fresh != null) old.ReplaceWith(fresh);
                else old.Remove();
            }
            else if (fresh != null)
            {
                coll.Add(fresh);
            }
        }

        internal void Add(T item)
        {
            Replace(-1, item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Elements().Select(e => ContactValue.FromXml<T>(e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
