using System;
using System.Xml.Linq;

namespace PridaTix
{
    /// <summary>
    /// Finds the &lt;mailbox&gt; entry of mailboxes.xml that belongs to the mailbox being edited,
    /// by the address it had before editing (mbMailAddress, case ignored).
    /// </summary>
    public class MailboxFilter
    {
        public string orgMailboxName = "";

        public bool IsMatch(XElement mailbox)
        {
            XElement address = mailbox == null ? null : mailbox.Element("mbMailAddress");
            return address != null && string.Equals(address.Value, orgMailboxName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
