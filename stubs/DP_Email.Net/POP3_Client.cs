// Replacement for the DP_Email mail library (not served): the POP3 client on top of MailKit's
// Pop3Client, only the members PridaTix uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace DP_Email.Net.POP3.Client
{
    public class POP3_Client : IDisposable
    {
        private readonly Pop3Client m_pClient = new Pop3Client();
        private POP3_ClientMessageCollection m_pMessages;

        public POP3_Client()
        {
            // Certificates are validated, but no revocation list is fetched.
            m_pClient.CheckCertificateRevocation = false;
        }

        public bool IsConnected
        {
            get { return m_pClient.IsConnected; }
        }

        /// <summary>Connects; ssl means TLS from the start (port 995), otherwise plain text.</summary>
        public void Connect(string host, int port, bool ssl)
        {
            m_pMessages = null;
            m_pClient.Connect(host, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        /// <summary>Logs in with the strongest method offered (SASL, APOP if tryApop, USER/PASS); throws on failure.</summary>
        public void Authenticate(string user, string password, bool tryApop)
        {
            if (!tryApop) m_pClient.AuthenticationMechanisms.Remove("APOP");
            m_pClient.Authenticate(user, password);
        }

        /// <summary>The messages in the mailbox, listed once per session.</summary>
        public POP3_ClientMessageCollection Messages
        {
            get { return m_pMessages ?? (m_pMessages = new POP3_ClientMessageCollection(m_pClient)); }
        }

        /// <summary>Sends QUIT, which commits the messages marked for deletion, and closes.</summary>
        public void Disconnect()
        {
            m_pMessages = null;
            if (m_pClient.IsConnected) m_pClient.Disconnect(true);
        }

        public void Dispose()
        {
            m_pClient.Dispose();
        }
    }

    public class POP3_ClientMessageCollection : IEnumerable<POP3_ClientMessage>
    {
        private readonly List<POP3_ClientMessage> m_pList = new List<POP3_ClientMessage>();

        internal POP3_ClientMessageCollection(Pop3Client client)
        {
            IList<string> uids = null;
            if (client.Count > 0)
            {
                try
                {
                    uids = client.GetMessageUids();
                }
                catch (NotSupportedException)
                {
                    // A server without UIDL: the messages are listed and UID throws.
                }
            }
            IList<int> sizes = client.Count > 0 ? client.GetMessageSizes() : new int[0];
            for (int i = 0; i < sizes.Count; i++)
            {
                m_pList.Add(new POP3_ClientMessage(client, i, uids == null ? null : uids[i], sizes[i]));
            }
        }

        public int Count
        {
            get { return m_pList.Count; }
        }

        public IEnumerator<POP3_ClientMessage> GetEnumerator()
        {
            return m_pList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class POP3_ClientMessage
    {
        private readonly Pop3Client m_pClient;
        private readonly int m_Index;
        private readonly string m_UID;
        private readonly int m_Size;
        private byte[] m_pHeader;
        private byte[] m_pMessage;

        internal POP3_ClientMessage(Pop3Client client, int index, string uid, int size)
        {
            m_pClient = client;
            m_Index = index;
            m_UID = uid;
            m_Size = size;
        }

        /// <summary>The UIDL id of the message.</summary>
        public string UID
        {
            get
            {
                if (m_UID == null) throw new NotSupportedException("The POP3 server does not support UIDL.");
                return m_UID;
            }
        }

        /// <summary>The size in bytes that the server lists.</summary>
        public int Size
        {
            get { return m_Size; }
        }

        /// <summary>The raw header block (TOP n 0; without TOP, cut from the whole message).</summary>
        public byte[] HeaderToByte()
        {
            if (m_pHeader != null) return m_pHeader;
            try
            {
                using (Stream stream = m_pClient.GetStream(m_Index, true))
                {
                    m_pHeader = ReadAll(stream);
                }
            }
            catch (NotSupportedException)
            {
                byte[] message = MessageToByte();
                int end = 0;
                while (end + 3 < message.Length && !(message[end] == 13 && message[end + 1] == 10 && message[end + 2] == 13 && message[end + 3] == 10)) end++;
                m_pHeader = new byte[Math.Min(end + 4, message.Length)];
                Array.Copy(message, m_pHeader, m_pHeader.Length);
            }
            return m_pHeader;
        }

        /// <summary>The raw header block as text.</summary>
        public string HeaderToString()
        {
            return Encoding.UTF8.GetString(HeaderToByte());
        }

        /// <summary>The raw message (RETR), fetched once.</summary>
        public byte[] MessageToByte()
        {
            if (m_pMessage == null)
            {
                using (Stream stream = m_pClient.GetStream(m_Index, false))
                {
                    m_pMessage = ReadAll(stream);
                }
            }
            return m_pMessage;
        }

        /// <summary>Writes the raw message to the stream; the position is left at its end.</summary>
        public void MessageToStream(Stream stream)
        {
            byte[] message = MessageToByte();
            stream.Write(message, 0, message.Length);
        }

        /// <summary>DELE: the message is removed when the session ends with Disconnect.</summary>
        public void MarkForDeletion()
        {
            m_pClient.DeleteMessage(m_Index);
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
