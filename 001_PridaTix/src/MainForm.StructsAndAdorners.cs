/*
 * Adds to MainForm a height-and-opacity animator for showing and hiding elements, a method that
 * wires mail-item style events to the form's handlers, and a set of plain data structs for
 * resource, channel and port settings and for passing window messages. Two adorners draw
 * sort-direction triangles near the right edge of an adorned element, such as a column header. The
 * animator and the style helper change only the element or style passed to them. The structs carry
 * data and hold no logic.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Point = System.Windows.Point;

namespace PridaTix
{
    /// <summary>
    /// Interaction logic for MainForm.xaml
    /// </summary>
    public partial class MainForm : Window
    {
        /// <summary>
        /// Static field initializers run in textual order, so this must stay above logFile. If the
        /// two were swapped, logFile would be built while pathData is still null and would end up
        /// as just "\\log.txt".
        /// </summary>
        private static string pathData = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        private static string logFile = pathData + "\\log.txt";

        /// <summary>
        /// Holds four template animations built once. Callers reuse them, and FadeOut and FadeIn
        /// clone the height templates before changing From or To. All use FillBehavior.Stop, so
        /// when an animation ends the property drops back to its base value instead of holding the
        /// last animated value.
        /// </summary>
        private class FadeAnimator
        {
            private readonly DoubleAnimation _fadeIn;
            private readonly DoubleAnimation _fadeOut;
            private readonly DoubleAnimation _scaleIn;
            private readonly DoubleAnimation _scaleOut;

            public FadeAnimator(Duration duration)
            {
                _fadeIn = new DoubleAnimation
                {
                    Duration = duration,
                    From = 0.0,
                    To = 1.0,
                    FillBehavior = FillBehavior.Stop
                };
                _fadeOut = new DoubleAnimation
                {
                    Duration = duration,
                    From = 1.0,
                    To = 0.0,
                    FillBehavior = FillBehavior.Stop
                };
                // The From and To on the two scale templates are overwritten on each clone, so
                // only their Duration and FillBehavior matter.
                _scaleIn = new DoubleAnimation
                {
                    Duration = duration,
                    From = 0.0,
                    To = 1.0,
                    FillBehavior = FillBehavior.Stop
                };
                _scaleOut = new DoubleAnimation
                {
                    Duration = duration,
                    From = 1.0,
                    To = 0.0,
                    FillBehavior = FillBehavior.Stop
                };
            }

            public void FadeOut(FrameworkElement element)
            {
                // The clone keeps the shared template unchanged when From is set. It also keeps
                // this Completed handler off the template, where handlers would pile up across
                // calls.
                var height = _scaleOut.Clone();
                height.From = element.ActualHeight;
                // Because of FillBehavior.Stop, Height reverts to its base value once the
                // animation ends, and collapsing here hides that jump. For example, an element 120
                // px high shrinks from 120 to 0 and is then collapsed.
                height.Completed += (sender, e) => element.Visibility = Visibility.Collapsed;
                element.BeginAnimation(OpacityProperty, _fadeOut);
                element.BeginAnimation(HeightProperty, height);
            }

            public void FadeIn(UIElement element)
            {
                // Visibility is set before measuring because a collapsed element measures to zero
                // height, which would make the animation run from 0 to 0.
                element.Visibility = Visibility.Visible;
                var height = _scaleIn.Clone();
                // Measuring with infinite space gives the element's natural height, which becomes
                // the target. For example, a desired height of 80 grows the element from 0 to 80
                // px.
                element.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                height.To = element.DesiredSize.Height;

                element.BeginAnimation(OpacityProperty, _fadeIn);
                element.BeginAnimation(HeightProperty, height);
            }
        }

        /// <summary>
        /// Adds five EventSetters to the given style, so every item that uses it sends mouse-down
        /// previews, both double-click events, mouse-up and key-down to the form's handlers. A
        /// style that is already sealed by use cannot take new setters, so this has to run before
        /// the style is applied.
        /// </summary>
        private void AddMailItemStyleHandlers(Style style)
        {
            var eventSetter = new EventSetter
            {
                Event = PreviewMouseDownEvent,
                Handler = new MouseButtonEventHandler(PreviewMailSelected)
            };
            style.Setters.Add(eventSetter);

            eventSetter = new EventSetter
            {
                Event = MouseDoubleClickEvent,
                Handler = new MouseButtonEventHandler(MailOpen)
            };
            style.Setters.Add(eventSetter);

            // The preview double-click is raised before MouseDoubleClick on the same item, so
            // MailDoubleClick runs before MailOpen.
            eventSetter = new EventSetter
            {
                Event = PreviewMouseDoubleClickEvent,
                Handler = new MouseButtonEventHandler(MailDoubleClick)
            };
            style.Setters.Add(eventSetter);

            eventSetter = new EventSetter
            {
                Event = MouseUpEvent,
                Handler = new MouseButtonEventHandler(MListMouseUp)
            };
            style.Setters.Add(eventSetter);

            eventSetter = new EventSetter
            {
                Event = KeyDownEvent,
                Handler = new KeyEventHandler(MailHotKey)
            };
            style.Setters.Add(eventSetter);
        }

        /// <summary>
        /// The Windows message sent to ask whether the session may end.
        /// </summary>
        public static readonly int WM_QUERYENDSESSION = 0x0011;

        /// <summary>
        /// The text fields are char arrays, so copying this struct copies only the array references
        /// and both copies share the same characters. The nested CONFIG, PORT_P, ZMODEM_P and
        /// MODEM_P structs are copied by value.
        /// </summary>
        public struct RESURS
        {
            public int ResursNom;
            public char[] ResursName;
            public char[] Scena;
            public char[] Adress;
            public char[] Pasw;
            public char[] User;
            public char[] AdrPop3;
            public char[] SendDir;
            public char[] RecvDir;
            public char[] NameRas;
            public char[] NomPort;
            public char[] NomPortPop3;
            public char[] PaswSMTP;
            public char[] UserSMTP;
            public CONFIG Config;
            public PORT_P Port;
            public ZMODEM_P ZModem;
            public MODEM_P Modem;
            public int Auth;
        }

        /// <summary>
        /// A string-based counterpart of RESURS, in which Config, Port, ZModem and Modem are held
        /// as strings rather than as nested structs.
        /// </summary>
        public struct RESURS_N
        {
            public string ResursName;
            public string Tip;
            public string Scena;
            public string Adress;
            public string Telef;
            public string Pasw;
            public string User;
            public string AdrPop3;
            public string SendDir;
            public string RecvDir;
            public string NameRas;
            public string PaswSMTP;
            public string UserSMTP;
            public string a_SMTP;
            public string a_POP3;
            public string Config;
            public string Port;
            public string ZModem;
            public string Modem;
        }

        public struct CONFIG
        {
            public int Code;
            public int TipKanal;
            public int RevSmtp;
            public int TimeOut;
            public int KolDozw;
            public int ObrFile;
            public int RevPop3;
            public int Ras;
            public int RasBreak;
            public int DelMsg;
            public int Rezerw7;
        }

        public struct PORT_P
        {
            public int Id;
            public int BaudRate;
            public int Flow;
            public int StopBits;
            public int Parity;
            public int CharLen;
            public int obn_n;
            public int cont_dsr;
        }

        public struct ZMODEM_P
        {
            public int ProtNom;
            public int TimeOut;
            public int Paket;
            public int Wind;
            public int Uslov;
            public int KontS;
            public int Text;
            public int Mask;
            public int Conv;
        }

        public struct MODEM_P
        {
            public int ModemNom;
            public int NaborNom;
            public int TimeSoed;
            public int ScenaRaz;
            public char[] InizStr;
        }

        public struct DOP_RES_PRM
        {
            public int Level;
            public IntPtr Parent;
            public uint EndCommand;
            public uint InfoCommand;
            public int ZapProt;
            public int protNum;
            public int protSize;
            public int cryptoLogNum;
            public int cryptoLogSize;
            public int TekKolPop;
            public int traceEvent;
            public Boolean ShowTransmit;
            public Boolean ShowConnect;
            public int StreamBuf;
            public int NeedCrypt;
            public int SendSockBuf;
            public int CodeFileD;
            public int CodLetter;
            public string PathRab;
            public string AdrVladDml;
            public string CurrentBoxDir;
        }

        /// <summary>
        /// Follows the Win32 COPYDATASTRUCT layout. lpData is marshalled as an ANSI string, and
        /// cbData is meant to hold its size in bytes.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpData;
        }

        public struct TRANSP_WORK_PRM
        {
            public int ErrKodMail;
            public int SostTerm;
            public int StatMail;
            public int RabRoot;
            public int ReadPort;
            public int KolPered;
            public int KolPrinqt;
        }

        /// <summary>
        /// Has the same layout as COPYDATASTRUCT but keeps lpData as a raw pointer, so the receiver
        /// copies cbData bytes itself.
        /// </summary>
        public struct CopyDataStruct
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct StackRecord
        {
            /// <summary>
            /// Marshalled as a fixed inline buffer of 128 characters, and longer strings are cut
            /// short when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CommandLine;

            public int CursorX;
            public int CursorY;
        }
        /// <summary>
        /// Pairs a message ID with the time it was received. The Serializable attribute lets it go
        /// through .NET serialization.
        /// </summary>
        [Serializable()]
        public struct RcvMsgInf
        {
            public string msgID;
            public DateTime msgReceived;
        }
    }

    /// <summary>
    /// Draws the sort triangle in black for the first sort key (SortOrder 1). Any later key gets a
    /// dark gray triangle plus its order number.
    /// </summary>
    public class SortAdorner : Adorner
    {
        /// <summary>
        /// Both shapes are 8 by 5 triangles. The ascending one has its apex at the bottom, and the
        /// descending one has its apex at the top.
        /// </summary>
        private static readonly Geometry AscGeometry = Geometry.Parse("M 0,0 L 8,0 L 4,5 Z");
        private static readonly Geometry DescGeometry = Geometry.Parse("M 0,5 L 8,5 L 4,0 Z");

        public SortAdorner(UIElement element, ListSortDirection dir, string field, int order) : base(element)
        {
            Direction = dir;
            Field = field;
            SortOrder = order;
        }

        public ListSortDirection Direction { get; private set; }

        public string Field { get; private set; }

        public int SortOrder { get; private set; }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Elements narrower than 20 px are skipped because the glyph starts 15 px from the
            // right edge and would overlap the content.
            if (AdornedElement.RenderSize.Width < 20)
                return;

            // A 100 by 25 element gives an offset of (85, 10), so the 5 px high triangle fills y
            // 10 to 15 and is centred vertically.
            drawingContext.PushTransform(new TranslateTransform(AdornedElement.RenderSize.Width - 15, (AdornedElement.RenderSize.Height - 5)/2));
            drawingContext.DrawGeometry((SortOrder == 1) ? Brushes.Black : Brushes.DarkGray,
                null, (Direction == ListSortDirection.Ascending) ? AscGeometry : DescGeometry);
            if (SortOrder != 1)
            {
                // The number is drawn 7 px into the triangle's local space in 9 pt Verdana. For
                // example, the second sort key shows "2" over a gray triangle.
                drawingContext.DrawText(new FormattedText(SortOrder.ToString(),
                    CultureInfo.GetCultureInfo("ru-ru"),
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Verdana"),
                    9, Brushes.Black), new Point(7, 0));
            }
            // Pop balances the PushTransform above, so later drawing on this context is not
            // shifted.
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// A simpler sort glyph that is always black and has no order number.
    /// </summary>
    public class SortAdorner2 : Adorner
    {
        static SortAdorner2()
        {
            // Here the shapes are 7 by 4 triangles, with the ascending apex at the top and the
            // descending apex at the bottom, the opposite of SortAdorner.
            ascGeometry = Geometry.Parse("M 0 4 L 3.5 0 L 7 4 Z");
            descGeometry = Geometry.Parse("M 0 0 L 3.5 4 L 7 0 Z");
        }
        private static Geometry ascGeometry;
        private static Geometry descGeometry;
        public ListSortDirection Direction { get; private set; }
        public SortAdorner2(UIElement element, ListSortDirection dir) : base(element)
        {
            Direction = dir;
        }
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (AdornedElement.RenderSize.Width < 20)
                return;

            // The offset is the same as in SortAdorner, so a 100 by 25 element again places the
            // glyph at (85, 10).
            TranslateTransform transform
                  = new TranslateTransform
                        (AdornedElement.RenderSize.Width - 15,
                        (AdornedElement.RenderSize.Height - 5) / 2);
            drawingContext.PushTransform(transform);

            Geometry geometry = ascGeometry;
            if (Direction == ListSortDirection.Descending)
                geometry = descGeometry;
            drawingContext.DrawGeometry(Brushes.Black, null, geometry);

            drawingContext.Pop();
        }
    }
}
