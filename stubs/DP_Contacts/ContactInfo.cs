// Stand-in for the DP_Contacts library (not served): only the members PridaTix uses.
// An editable view of one contact (the contact card binds to it); SaveToSource copies the
// edits back into the contact, CommitChanges on the contact then writes the file.
using System.ComponentModel;
using System.Linq;

namespace DP_Contacts
{
    public class ContactInfo : INotifyPropertyChanged
    {
        private static readonly string[] WorkPhoneLabels = { Labels.Business, Labels.Voice };
        private static readonly string[] HomePhoneLabels = { Labels.Personal, Labels.Voice };
        private static readonly string[] WorkFaxLabels = { Labels.Business, Labels.Fax };
        private static readonly string[] HomeFaxLabels = { Labels.Personal, Labels.Fax };
        private static readonly string[] WorkLabels = { Labels.Business };
        private static readonly string[] HomeLabels = { Labels.Personal };

        private readonly Contact _source;

        public ContactInfo(Contact contact)
        {
            _source = contact;
            Name = contact.Names.Default;
            Email = contact.EmailAddresses.Default;
            WorkPhone = Pick(contact.PhoneNumbers, WorkPhoneLabels);
            HomePhone = Pick(contact.PhoneNumbers, HomePhoneLabels);
            WorkFax = Pick(contact.PhoneNumbers, WorkFaxLabels);
            HomeFax = Pick(contact.PhoneNumbers, HomeFaxLabels);
            WorkAddress = Pick(contact.Addresses, WorkLabels);
            HomeAddress = Pick(contact.Addresses, HomeLabels);
            Job = contact.Positions.FirstOrDefault(p => p.HasLabels(WorkLabels)) ?? contact.Positions.Default;
            CertID = new PhoneNumber { Number = contact.CertID };
            UserTile = new PhotoBuilder(contact.Photo);
            // A new or cleared picture shows at once in what is bound to UserTile.
            UserTile.Changed += (s, e) =>
            {
                PropertyChangedEventHandler changed = PropertyChanged;
                if (changed != null) changed(this, new PropertyChangedEventArgs("UserTile"));
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Name Name { get; set; }
        public EmailAddress Email { get; set; }
        public PhoneNumber WorkPhone { get; set; }
        public PhoneNumber HomePhone { get; set; }
        public PhoneNumber WorkFax { get; set; }
        public PhoneNumber HomeFax { get; set; }
        public PhysicalAddress WorkAddress { get; set; }
        public PhysicalAddress HomeAddress { get; set; }
        public Position Job { get; set; }

        /// <summary>The certificate number kept with the contact; Number is "" when there is none.</summary>
        public PhoneNumber CertID { get; set; }

        public PhotoBuilder UserTile { get; private set; }

        public void SaveToSource()
        {
            if (Name != null) _source.Names.Default = Name;
            if (Email != null) _source.EmailAddresses.Default = Email;
            Put(_source.PhoneNumbers, WorkPhone, WorkPhoneLabels);
            Put(_source.PhoneNumbers, HomePhone, HomePhoneLabels);
            Put(_source.PhoneNumbers, WorkFax, WorkFaxLabels);
            Put(_source.PhoneNumbers, HomeFax, HomeFaxLabels);
            Put(_source.Addresses, WorkAddress, WorkLabels);
            Put(_source.Addresses, HomeAddress, HomeLabels);
            if (Job != null)
            {
                int job = _source.Positions.Find(WorkLabels);
                Put(_source.Positions, Job, job >= 0 || _source.Positions.Count == 0 ? WorkLabels : null);
            }
            _source.CertID = CertID != null ? CertID.Number : "";
            _source.Photo = UserTile;
        }

        private static T Pick<T>(ContactValueCollection<T> items, string[] labels) where T : ContactValue, new()
        {
            T item = items.FirstOrDefault(i => i.HasLabels(labels));
            if (item != null) return item;
            item = new T();
            item.LabelList.AddRange(labels);
            return item;
        }

        // Writes the item over the one with these labels (null labels: over the default item).
        private static void Put<T>(ContactValueCollection<T> items, T value, string[] labels) where T : ContactValue, new()
        {
            if (value == null) return;
            if (labels == null)
            {
                items.Default = value;
                return;
            }
            T item = new T();
            item.CopyFrom(value);
            foreach (string label in labels)
            {
                if (!item.HasLabels(new[] { label })) item.LabelList.Add(label);
            }
            items.Replace(items.Find(labels), item);
        }
    }
}
