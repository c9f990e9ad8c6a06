// Stand-in for the DP_Contacts library (not served): only the members PridaTix uses.
// An address book: a folder of ".contact" files (groups are subfolders, which callers walk
// themselves). CollectionChanged follows file changes in the folder, raised on the thread that
// created the manager (the UI thread).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DP_Contacts
{
    public class ContactCollectionChangedEventArgs : EventArgs
    {
    }

    public class ContactManager : IDisposable
    {
        private const string Extension = ".contact";
        private readonly bool _includeSubfolders;
        private readonly SynchronizationContext _context;
        private readonly object _sync = new object();
        private FileSystemWatcher _watcher;
        private Timer _delay;
        private EventHandler<ContactCollectionChangedEventArgs> _collectionChanged;

        /// <summary>Opens the user's default address book (the Contacts folder of the user profile).</summary>
        public ContactManager()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Contacts"), false)
        {
        }

        /// <summary>Opens the address book in rootDirectory (created when missing); with includeSubfolders, contacts of subfolders count too.</summary>
        public ContactManager(string rootDirectory, bool includeSubfolders)
        {
            if (string.IsNullOrEmpty(rootDirectory)) throw new ArgumentException("No address book folder given.", "rootDirectory");
            RootDirectory = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Directory.CreateDirectory(RootDirectory);
            _includeSubfolders = includeSubfolders;
            _context = SynchronizationContext.Current;
        }

        public string RootDirectory { get; private set; }

        /// <summary>Raised (once for a burst of file changes) when a contact file is added, changed, renamed or removed.</summary>
        public event EventHandler<ContactCollectionChangedEventArgs> CollectionChanged
        {
            add
            {
                lock (_sync)
                {
                    _collectionChanged += value;
                    StartWatching();
                }
            }
            remove
            {
                lock (_sync)
                {
                    _collectionChanged -= value;
                }
            }
        }

        /// <summary>A new, empty contact of this address book; it gets its file on CommitChanges.</summary>
        public Contact CreateContact()
        {
            return Contact.CreateNew(this);
        }

        /// <summary>Reads all contacts of the folder anew; unreadable files are skipped.</summary>
        public List<Contact> GetContactCollection()
        {
            List<Contact> contacts = new List<Contact>();
            SearchOption option = _includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (string file in Directory.GetFiles(RootDirectory, "*" + Extension, option).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    contacts.Add(Contact.Load(file, this));
                }
                catch (Exception)
                {
                    // A damaged or foreign file is not a contact of this book.
                }
            }
            return contacts;
        }

        /// <summary>Stores a copy of the contact as a new file in this folder; the given contact then stands for that file.</summary>
        public void AddContact(Contact contact)
        {
            if (contact == null) throw new ArgumentNullException("contact");
            Contact copy = contact.Copy(this);
            copy.CommitChanges();
            contact.Path = copy.Path;
            contact.Manager = this;
        }

        internal string NewContactPath(Contact contact)
        {
            string name = contact.EmailAddresses.Default.Address.Trim();
            if (name.Length == 0) name = contact.Names.Default.FormattedName.Trim();
            if (name.Length == 0) name = "Contact";
            foreach (char bad in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(bad, '_');
            }
            string path = Path.Combine(RootDirectory, name + Extension);
            for (int i = 2; File.Exists(path); i++)
            {
                path = Path.Combine(RootDirectory, name + " (" + i + ")" + Extension);
            }
            return path;
        }

        private void StartWatching()
        {
            if (_watcher != null) return;
            _delay = new Timer(_ => Raise(), null, Timeout.Infinite, Timeout.Infinite);
            _watcher = new FileSystemWatcher(RootDirectory, "*" + Extension);
            _watcher.IncludeSubdirectories = _includeSubfolders;
            FileSystemEventHandler changed = (s, e) => Touch();
            _watcher.Created += changed;
            _watcher.Changed += changed;
            _watcher.Deleted += changed;
            _watcher.Renamed += (s, e) => Touch();
            _watcher.EnableRaisingEvents = true;
        }

        // File events come in bursts (one save is several events): wait until they settle.
        private void Touch()
        {
            lock (_sync)
            {
                if (_delay != null) _delay.Change(200, Timeout.Infinite);
            }
        }

        private void Raise()
        {
            EventHandler<ContactCollectionChangedEventArgs> handler;
            lock (_sync)
            {
                handler = _collectionChanged;
            }
            if (handler == null) return;
            ContactCollectionChangedEventArgs args = new ContactCollectionChangedEventArgs();
            if (_context != null) _context.Post(_ => handler(this, args), null);
            else handler(this, args);
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                    _watcher = null;
                }
                if (_delay != null)
                {
                    _delay.Dispose();
                    _delay = null;
                }
                _collectionChanged = null;
            }
        }
    }
}
