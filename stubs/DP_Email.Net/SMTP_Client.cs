// Replacement for the DP_Email mail library (not served): the SMTP client on top of MailKit's
// SmtpClient, only the members PridaTix uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace DP_Email.Net.SMTP.Client
{
    /// <summary>
    /// An SMTP session. MailKit sends EHLO inside Connect and sends the envelope (MAIL FROM, one
    /// RCPT TO per recipient, DATA) with the message, so MailFrom and RcptTo are kept and sent by
    /// SendMessage. A recipient the server refuses is left out, as a failed RCPT TO was.
    /// </summary>
    public class SMTP_Client
    {
        private static readonly string[] StrongestFirst = { "SCRAM-SHA-512", "SCRAM-SHA-256", "SCRAM-SHA-1", "CRAM-MD5", "PLAIN", "LOGIN" };
        private readonly Smtp m_pClient = new Smtp();
        private readonly List<MailboxAddress> m_pRecipients = new List<MailboxAddress>();
        private string m_Host;
        private int m_Port;
        private MailboxAddress m_pFrom;

        public SMTP_Client()
        {
            // Certificates are validated, but no revocation list is fetched.
            m_pClient.CheckCertificateRevocation = false;
        }

        public bool IsConnected
        {
            get { return m_pClient.IsConnected; }
        }

        /// <summary>Connects and greets the server; ssl means TLS from the start (port 465).</summary>
        public void Connect(string host, int port, bool ssl)
        {
            m_Host = host;
            m_Port = port;
            m_pClient.Connect(host, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        /// <summary>EHLO was already sent by Connect; this only checks that the session is open.</summary>
        public void EhloHelo(string hostName)
        {
            if (!m_pClient.IsConnected) throw new InvalidOperationException("The SMTP client is not connected.");
        }

        /// <summary>
        /// Upgrades the plain session to TLS. MailKit picks TLS only when it connects, so the plain
        /// session is closed and a new one issues STARTTLS (and EHLO again) before anything else.
        /// </summary>
        public void StartTLS()
        {
            if (m_pClient.IsSecure) return;
            m_pClient.Disconnect(true);
            m_pClient.Connect(m_Host, m_Port, SecureSocketOptions.StartTls);
        }

        /// <summary>Picks the strongest SASL mechanism that the server offers for these credentials.</summary>
        public SMTP_SaslMethod AuthGetStrongestMethod(string userName, string password)
        {
            NetworkCredential credential = new NetworkCredential(userName, password);
            foreach (string name in StrongestFirst)
            {
                if (m_pClient.AuthenticationMechanisms.Contains(name))
                {
                    SaslMechanism mechanism = SaslMechanism.Create(name, credential);
                    if (mechanism != null) return new SMTP_SaslMethod(mechanism);
                }
            }
            throw new NotSupportedException("The SMTP server offers no supported authentication method.");
        }

        public void Auth(SMTP_SaslMethod method)
        {
            m_pClient.Authenticate(method.m_pMechanism);
        }

        /// <summary>AUTH with the strongest mechanism the server offers; throws on failure.</summary>
        public void Authenticate(string userName, string password)
        {
            m_pClient.Authenticate(userName, password);
        }

        /// <summary>Starts a new envelope; size -1 passes no SIZE hint.</summary>
        public void MailFrom(string from, long size)
        {
            m_pFrom = ToMailbox(from);
            m_pRecipients.Clear();
        }

        /// <summary>Adds a recipient; "Name &lt;addr&gt;" text is reduced to the address.</summary>
        public void RcptTo(string to)
        {
            m_pRecipients.Add(ToMailbox(to));
        }

        /// <summary>
        /// Sends the message read from the stream to the envelope's recipients. MailKit writes the
        /// message without its Bcc field.
        /// </summary>
        public void SendMessage(Stream message)
        {
            if (m_pFrom == null) throw new InvalidOperationException("MAIL FROM must precede the message.");
            try
            {
                if (m_pRecipients.Count == 0) throw new InvalidOperationException("No valid RCPT TO precedes the message.");
                MimeMessage mime = MimeMessage.Load(message);
                m_pClient.Send(mime, m_pFrom, m_pRecipients);
            }
            finally
            {
                m_pFrom = null;
                m_pRecipients.Clear();
            }
        }

        /// <summary>Sends QUIT and closes the connection.</summary>
        public void Disconnect()
        {
            if (m_pClient.IsConnected) m_pClient.Disconnect(true);
        }

        private static MailboxAddress ToMailbox(string text)
        {
            MailboxAddress mailbox;
            if (MailboxAddress.TryParse((text ?? "").Trim(), out mailbox)) return mailbox;
            return new MailboxAddress("", (text ?? "").Trim());
        }

        /// <summary>MailKit's client; a refused recipient is skipped instead of failing the send.</summary>
        private sealed class Smtp : SmtpClient
        {
            protected override void OnRecipientNotAccepted(MimeMessage message, MailboxAddress mailbox, SmtpResponse response)
            {
            }
        }
    }

    /// <summary>An authentication method chosen by AuthGetStrongestMethod.</summary>
    public class SMTP_SaslMethod
    {
        internal readonly SaslMechanism m_pMechanism;

        internal SMTP_SaslMethod(SaslMechanism mechanism)
        {
            m_pMechanism = mechanism;
        }
    }
}
