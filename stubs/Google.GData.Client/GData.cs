// Stand-in for the Google GData client libraries (Google.GData.Client, .Extensions, .Contacts;
// not served): only the members PridaTix uses. The sign-in service they talk to (ClientLogin
// with user name and password) no longer accepts sign-ins, so every request is refused the way
// a refused sign-in is: with an exception, before any data is read.
using System.Collections.Generic;
using System.Security.Authentication;

namespace Google.GData.Client
{
    public class RequestSettings
    {
        public RequestSettings(string applicationName, string userName, string password)
        {
            UserName = userName;
        }

        public string UserName { get; private set; }
        public bool AutoPaging { get; set; }
    }

    /// <summary>A feed of results; GetContacts is refused before any is read, so none is ever built.</summary>
    public class Feed<T> where T : class
    {
        private Feed()
        {
        }

        public int TotalResults
        {
            get { return 0; }
        }

        public IEnumerable<T> Entries
        {
            get { return new T[0]; }
        }
    }
}

namespace Google.GData.Extensions
{
    public class Name
    {
        public string FullName { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
    }

    public class EMail
    {
        public string Address { get; set; }
    }

    public class PhoneNumber
    {
        public string Value { get; set; }
    }

    public class StructuredPostalAddress
    {
        public string Street { get; set; }
    }
}

namespace Google.Contacts
{
    using Google.GData.Client;
    using Google.GData.Extensions;

    public class Contact
    {
        public Contact()
        {
            Name = new Name();
            Emails = new List<EMail>();
            Phonenumbers = new List<PhoneNumber>();
            PostalAddresses = new List<StructuredPostalAddress>();
        }

        public Name Name { get; private set; }
        public IList<EMail> Emails { get; private set; }
        public IList<PhoneNumber> Phonenumbers { get; private set; }
        public IList<StructuredPostalAddress> PostalAddresses { get; private set; }
    }

    public class ContactsRequest
    {
        private readonly RequestSettings _settings;

        public ContactsRequest(RequestSettings settings)
        {
            _settings = settings;
        }

        /// <summary>Asks the service for the user's contacts: the sign-in is refused.</summary>
        public Feed<Contact> GetContacts()
        {
            throw new AuthenticationException("Вход в аккаунт «" + _settings.UserName + "» отклонён: служба входа по логину и паролю (ClientLogin) больше не принимает запросы.");
        }
    }
}
