/*
 * Holds the shared state and native bindings for a WPF main window that lists mail by folder,
 * reads RSS XML, manages contacts and drives an external transport library. The fields record the
 * current selection, loaded mail, drag and copy options, timers, background threads and transport
 * session flags, and the event handlers of the other parts of this partial class read and write
 * them. The extern methods bind entry points of dp_transp.dll, plus two user32 functions. Every
 * transport call except DP_Transp names its session by an integer argument, and DP_InitTranspN
 * also takes the parent window as a string together with parameter and resource records.
 */
using System;
using System.ComponentModel;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml;
using DP_Contacts;
using DP_WPF.Controls;
using DP_Capture;
using DP_WPF;
using ElvaLia;
using System.Windows.Media.Effects;
using System.Security.AccessControl;
using System.Security.Principal;
using PridaTix;
using System.Xml.Serialization;
using System.Windows.Forms;

namespace PridaTix {
    /// <summary>
    /// Логика взаимодействия для MainForm.xaml
    /// </summary>
    public partial class MainForm : Window {

        /// <summary>
        /// This is the Windows Forms WebBrowser type, not the WPF one. Both System.Windows and
        /// System.Windows.Forms are imported, so any type name the two namespaces share must be
        /// written out in full.
        /// </summary>
        public System.Windows.Forms.WebBrowser browser;
        private Telerik.Windows.Controls.RadTreeViewItem SelectedSearchFolder;
        private DP_WPF.Controls.Classes.SkinId skinId;
        private XmlDocument rssDoc;
        private XmlNode nodeRss;
        private XmlNode nodeChannel;
        private XmlNode nodeItem;
        private MainForm.StackRecord record;
        private MainForm.RESURS_N sc_rs;
        public int ButtonsCount;
        private bool prvExtracting;
        private bool ReadySendReply;
        private bool LoadingMailList;
        private bool isCalcUnreads;
        private bool isCalcUnreadsSF;
        private bool NoConnection;
        private bool isInitedAllContacts;
        private bool isNowPrv;
        private bool isKeyDown;
        public bool extEditMode;
        public bool grRoot;
        public bool CryptoInited;
        public bool CryptoEnabled;
        public bool UnreadMarkingNow;
        public bool UnreadsMarkingNow;
        public bool isLoad;
        public bool isLoadFldWdt;
        public bool MaxMode;
        public bool TranspBreak;
        public bool wasTranspBreak;
        public bool wasTranspBroken;
        public bool ShowTr;
        public bool wasShown;
        public bool wasTrErr;
        public bool wasTrErrs;
        public bool MakeMaximized;
        public bool BeginInitCrypt;
        public bool isMailListLoading;
        /// <summary>
        /// WindowState exists in both System.Windows and System.Windows.Forms, so without the full
        /// name this line would not compile because of the ambiguity.
        /// </summary>
        public System.Windows.WindowState FormState;
        private bool _emptydeleted;
        public bool RSS;
        public bool SF;
        private int SearchType;
        private bool RssClick;
        private bool SetDefautlSRTime;
        private bool isSelItem;
        private bool cfgLoaded;
        private bool RepeatTransportSession;
        public bool ManualSR;
        private int PreviewTime;
        private int GroupTime;
        private int FixTime;
        private Telerik.Windows.Controls.RadTreeViewItem SelectedMailFolder;
        private string factorLibPath;
        /// <summary>
        /// An ObservableCollection raises change notifications, so any view bound to it refreshes
        /// when mails are added or removed. Replacing the whole instance is a different action, and
        /// a binding only sees it if it is told the reference changed.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<Mail> MailsInFolder;
        private System.Collections.ObjectModel.ObservableCollection<Mail> oldMailsInFolder;
        private Mail myMailObj;
        private Mail LastViewEmail;
        private Mail LastPreviewEmail;
        private Mail LastExtractedEmail;
        private Mail newMailObj;
        private Telerik.Windows.Controls.RadTreeViewItem ContextItem;
        private Telerik.Windows.Controls.RadTreeViewItem ContextItem2;
        private Telerik.Windows.Controls.RadTreeViewItem ContextItemSF;
        private DateTime XMLFileTime;
        private ListSortDirection OldSortType;
        private string MainPath;
        private int isLoaded;
        private bool CloseAfterStopTransport;
        private bool NoDragContact;
        private bool NoDragMail;
        private bool NoDragSF;
        public bool Connecting;
        private bool isExp;
        private bool CopyContact;
        private bool CopyMail;
        private bool CopyContactGroup;
        private bool isToolbarResized;
        private int _NewMessages;
        private int ReadTime;
        private int SRTask;
        private bool g_OnlySaveAttachments;
        /// <summary>
        /// MAX_LEN_PATH and MAX_PATH both hold 256.
        /// </summary>
        private const int MAX_LEN_PATH = 256;
        private const int MAX_PATH = 256;
        private const int LEN_RESURS_NAME = 100;
        private const int MEM_SCENA_RES = 2048;
        private const int KOL_SCENA_STR = 10;
        private const int LEN_RES_PRM = 40;
        private const int LEN_NOM_PORT = 11;
        /// <summary>
        /// Both transport message ids, 2247 here and 2257 on the next line, lie between WM_USER
        /// (1024) and 0x7FFF, the range Win32 sets aside for messages private to a window class.
        /// </summary>
        private const int WM_DP_TRANSP_INFO = 2247;
        private const int WM_DP_TRANSP_END = 2257;
        public int NumTranspKanal;
        private MainForm.RESURS RsRab;
        public MainForm.RESURS_N RsOut;
        public MainForm.RESURS_N RsNew;
        public XmlDocument res_post;
        private MainForm.DOP_RES_PRM d_rs;
        private string name_xml;
        public ContactManager _contactManager;
        private bool mouseRightClick;
        /// <summary>
        /// A DispatcherTimer raises Tick on the thread that owns its dispatcher, which here is the
        /// UI thread, so a handler can touch controls directly.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// 776 is 0x0308, the standard Win32 WM_DRAWCLIPBOARD notification, which is sent to
        /// windows that joined the clipboard viewer chain. A WPF window only receives raw messages
        /// like this through an HwndSource hook.
        /// </summary>
        private const int WM_DRAWCLIPBOARD = 776;
        private HwndSource hwndSource;
        public bool isMarkRead;
        private bool isReloaded;
        public bool isParsingMessages;
        public bool isFirstSession;
        /// <summary>
        /// Code running on these threads cannot touch WPF controls directly and has to go through
        /// the window's Dispatcher.
        /// </summary>
        private Thread thUnreads;
        private Thread thUnreadsSF;
        private bool firstSetContactsView;
        private GridViewColumnHeader listViewSortCol;
        private SortAdorner2 listViewSortAdorner;
        private DispatcherTimer filterTimer;
        private int filterTime;

        /// <summary>
        /// The StringBuilder is marshaled as a writable ANSI buffer, so the native side can write
        /// into it, and its Capacity limits how much it can safely write. ExactSpelling makes the
        /// runtime look up the underscored name exactly as given, without adding an A or W suffix.
        /// </summary>
        [DllImport("dp_transp.dll", EntryPoint = "_DP_Transp", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DP_Transp(StringBuilder s);

        [DllImport("dp_transp.dll", EntryPoint = "_DP_DeInitTransp", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DP_DeInitTransp(int Nom);

        /// <summary>
        /// Cdecl means the caller removes the arguments from the stack. The ParentWindow string is
        /// converted to ANSI, so characters outside the system code page are lost.
        /// </summary>
        [DllImport("dp_transp.dll", EntryPoint = "_DP_InitTranspN", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DP_InitTranspN(string ParentWindow, MainForm.DOP_RES_PRM d_prm, MainForm.RESURS_N RsN);

        [DllImport("dp_transp.dll", EntryPoint = "_DP_StartTransp", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DP_StartTransp(int Nom);

        /// <summary>
        /// Kol is passed by reference, so the native side can both read the value and write a new
        /// value back into the caller's variable.
        /// </summary>
        [DllImport("dp_transp.dll", EntryPoint = "_DP_StopTransp", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DP_StopTransp(int Nom, ref int Kol);

        [DllImport("dp_transp.dll", EntryPoint = "_DP_BreakTransp", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DP_BreakTransp(int Nom);

        [DllImport("dp_transp.dll", EntryPoint = "_DP_IsActivedTransp", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DP_IsActivedTransp(int Nom);

        /// <summary>
        /// The TRANSP_WORK_PRM record is passed by reference so the native side can fill it in.
        /// </summary>
        [DllImport("dp_transp.dll", EntryPoint = "_DP_GetWorkPrm", ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DP_GetWorkPrm(int Nom, ref MainForm.TRANSP_WORK_PRM tw_prm);

        /// <summary>
        /// SwitchToThisWindow brings the window with the given handle to the foreground. Passing
        /// true for fAltTab marks the switch as an Alt+Tab style switch.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SwitchToThisWindow")]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// GetKeyboardState needs a 256-byte array, one byte per virtual key, and a set high bit in
        /// a byte means that key is down. Because of SetLastError, Marshal.GetLastWin32Error gives
        /// the reason when the call returns false.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetKeyboardState", SetLastError = true)]
        private static extern bool NativeGetKeyboardState([Out] byte[] keyStates);

        /// <summary>
        /// A read-only wrapper around the XMLFolderName member of this partial class. It has no
        /// setter, so outside code can only read the value.
        /// </summary>
        public string xmlFolderName {
            get {
                return XMLFolderName;
            }
        }
    }
}
