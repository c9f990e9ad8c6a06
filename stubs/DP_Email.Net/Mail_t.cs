// Replacement for the DP_Email mail library (not served): address types on top of MimeKit's
// InternetAddress, only the members PridaTix uses.
using System.Collections;
using System.Collections.Generic;
using MimeKit;

namespace DP_Email.Net.Mail
{
    public abstract class Mail_t_Address
    {
        internal readonly InternetAddress m_pAddress;

        internal Mail_t_Address(InternetAddress address)
        {
            m_pAddress = address;
        }

        /// <summary>The header-ready form: encoded display name and punycode domain.</summary>
        public override string ToString()
        {
            return m_pAddress.ToString(FormatOptions.Default, true);
        }
    }

    public class Mail_t_Mailbox : Mail_t_Address
    {
        /// <summary>
        /// A mailbox. displayName may come RFC 2047-encoded and is written as it is; "" writes the
        /// address alone. An address typed as "Name &lt;addr&gt;" is reduced to addr; one that is
        /// not an address at all throws.
        /// </summary>
        public Mail_t_Mailbox(string displayName, string address) : base(Create(displayName, address))
        {
        }

        internal Mail_t_Mailbox(MailboxAddress address) : base(address)
        {
        }

        private static MailboxAddress Create(string displayName, string address)
        {
            string text = (address ?? "").Trim();
            try
            {
                return new MailboxAddress(displayName ?? "", text);
            }
            catch (ParseException)
            {
                MailboxAddress parsed;
                if (!MailboxAddress.TryParse(text, out parsed)) throw;
                return new MailboxAddress(displayName ?? "", parsed.Address);
            }
        }
    }

    /// <summary>An address list bound to a message field; Add changes the message.</summary>
    public abstract class Mail_t_List
    {
        internal InternetAddressList m_pList;

        internal Mail_t_List()
        {
            m_pList = new InternetAddressList();
        }

        internal Mail_t_List(InternetAddressList list)
        {
            m_pList = list;
        }

        /// <summary>
        /// The header-ready list, e.g. "=?utf-8?B?...?= &lt;a@b.c&gt;, d@e.f", as pasted into
        /// Disposition-Notification-To and the like.
        /// </summary>
        public override string ToString()
        {
            return m_pList.ToString(FormatOptions.Default, true);
        }
    }

    /// <summary>The list of a To, Cc, Bcc or Reply-To field.</summary>
    public class Mail_t_AddressList : Mail_t_List, IEnumerable<Mail_t_Address>
    {
        public Mail_t_AddressList()
        {
        }

        internal Mail_t_AddressList(InternetAddressList list) : base(list)
        {
        }

        public int Count
        {
            get { return m_pList.Count; }
        }

        public void Add(Mail_t_Address address)
        {
            m_pList.Add(address.m_pAddress);
        }

        /// <summary>The mailboxes, with groups expanded.</summary>
        public IEnumerator<Mail_t_Address> GetEnumerator()
        {
            foreach (MailboxAddress mailbox in m_pList.Mailboxes)
            {
                yield return new Mail_t_Mailbox(mailbox);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The mailbox list of the From field.</summary>
    public class Mail_t_MailboxList : Mail_t_List
    {
        public Mail_t_MailboxList()
        {
        }

        internal Mail_t_MailboxList(InternetAddressList list) : base(list)
        {
        }

        public void Add(Mail_t_Mailbox mailbox)
        {
            m_pList.Add(mailbox.m_pAddress);
        }
    }
}
