// Stand-in for the DP_Crypto library (the certified crypto provider, not served): only the
// members PridaTix uses. No provider is present: no mailbox is initialised, no certificate is
// found, built, exported or shown, and signing/encryption report failure. The journal is real:
// every entry is appended to CryptLog.txt in PathLogs.
using System;
using System.Diagnostics;
using System.IO;
using DP_Contacts;

namespace DP_Crypto
{
    public class FactorClass
    {
        private const string NoProvider = "Средство криптографической защиты информации не подключено.";
        private static string logFolder = Path.GetTempPath();

        /// <summary>The crypto journal.</summary>
        public class Logs
        {
            public static readonly Logs log = new Logs();

            private readonly object sync = new object();

            internal static string FilePath
            {
                get { return Path.Combine(logFolder, "CryptLog.txt"); }
            }

            /// <summary>Starts a new operation; the journal keeps no entries in memory, and the file stays.</summary>
            public void Clear()
            {
            }

            /// <summary>Appends an entry to the journal file.</summary>
            public void AddAndSave(string text, EventLogEntryType kind)
            {
                string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + kind + "\t" + text;
                lock (sync)
                {
                    Directory.CreateDirectory(logFolder);
                    File.AppendAllText(FilePath, entry + Environment.NewLine);
                }
            }
        }

        /// <summary>Opens the journal file in the program that shows text files.</summary>
        public static void ShowEventsCryptLog()
        {
            if (!File.Exists(Logs.FilePath)) throw new FileNotFoundException("The crypto journal is empty.", Logs.FilePath);
            Process.Start(Logs.FilePath);
        }

        public string PathIni { get; set; }
        public string PathTemp { get; set; }
        public string PathLib { get; set; }
        public string PathCRL { get; set; }

        public string PathLogs
        {
            get { return logFolder; }
            set { if (!string.IsNullOrEmpty(value)) logFolder = value; }
        }

        public string OutputFile { get; set; }
        public string InputFile { get; set; }
        public string InputMail { get; set; }
        public string InContentType { get; set; }
        public string TempFile1 { get; set; }

        /// <summary>Key use of the own certificate: "all", "sign" or "no" (no provider: "no").</summary>
        public string KeyUse
        {
            get { return "no"; }
        }

        /// <summary>The contact read from the certificate of the last buildid; without a provider none is read (null).</summary>
        public Contact ImpContact
        {
            get { return null; }
        }

        public bool IsMailBoxInited(string email)
        {
            return false;
        }

        public string GetMyCertID()
        {
            return "";
        }

        public string getEmailMyCert()
        {
            return "";
        }

        public string getEmailIDCert(string certId)
        {
            return "";
        }

        public string getEmailFileCert(string certFile)
        {
            return "";
        }

        /// <summary>Installs the certificate file and returns its id; without a provider nothing is installed ("").</summary>
        public string buildid(string certFile)
        {
            Logs.log.AddAndSave(NoProvider + " " + certFile, EventLogEntryType.Warning);
            return "";
        }

        public bool CertExists(string certId)
        {
            return false;
        }

        public bool ExportCert(string certId, string path)
        {
            return false;
        }

        public bool ViewCert(IntPtr owner, string certId)
        {
            return false;
        }

        /// <summary>Writes the own certificate to PathTemp + "CryptCert.cer"; without a provider there is none to write.</summary>
        public void currentcert()
        {
        }

        public bool DoEncryptSign(out string report)
        {
            return Refuse(out report);
        }

        public bool EncryptFile(out string report)
        {
            return Refuse(out report);
        }

        public bool DoSign(out string report)
        {
            return Refuse(out report);
        }

        private static bool Refuse(out string report)
        {
            report = NoProvider;
            Logs.log.AddAndSave(NoProvider, EventLogEntryType.Error);
            return false;
        }
    }
}
