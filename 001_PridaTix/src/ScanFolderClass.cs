/*
 * Holds the settings for one watched folder: whether it is enabled, its path, the recipient and
 * sender addresses, the subject and message text, and an attributes string. The constructor's
 * defaults put the token [filename] in both the subject and the message. The class stores every
 * value as given and does no work with them.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Net.Mail;

namespace PridaTix
{
    public class ScanFolderClass
    {
        bool enabled;
        string path;
        string to_Address;
        string from_Address;
        string subject;
        string message;
        string attributes;

        // Конструктор — c аргументами.
        public ScanFolderClass(bool _enabled = true, string _path = "", string _to_Address = "", string _from_Address = "", string _subject = "DP_File: [filename]", string _message = "См.вложения: «[filename]»", string _attributes = "11110")
        {
            // Every parameter is optional, so new ScanFolderClass() gives an enabled entry with an
            // empty path and empty addresses.
            enabled = _enabled;
            path = _path;
            to_Address = _to_Address;
            from_Address = _from_Address;
            subject = _subject;
            message = _message;
            attributes = _attributes;
        }

        public bool Enabled // свойство
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public string Path // свойство
        {
            get { return path; }
            set { path = value; }
        }

        public string To_Address // свойство
        {
            get { return to_Address; }
            set { to_Address = value; }
        }

        public string From_Address // свойство
        {
            get { return from_Address; }
            set { from_Address = value; }
        }

        public string Subject // свойство
        {
            get { return subject; }
            set { subject = value; }
        }

        public string Message // свойство
        {
            get { return message; }
            set { message = value; }
        }

        public string Attributes // свойство
        {
            get { return attributes; }
            set { attributes = value; }
        }
    }

    public class ScanFoldersClass
    {
    }
}
