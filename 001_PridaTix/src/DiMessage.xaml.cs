using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;

namespace PridaTix
{
    public partial class DiMessage : UserControl
    {
        // Routed event for the surface of the note. Used to check when a user is interacting with the note.
        public event RoutedEventHandler NoteSurfaceMouseDown
        {
            add { AddHandler(NoteSurfaceMouseDownEvent, value); }
            remove { RemoveHandler(NoteSurfaceMouseDownEvent, value); }
        }
        public static readonly RoutedEvent NoteSurfaceMouseDownEvent =
            EventManager.RegisterRoutedEvent("NoteSurfaceMouseDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DiMessage));

        string linkString;
        string ToDoOut;

        /// <summary>
        /// Releases no resources; it only turns off hit testing so the transparent card no longer
        /// catches clicks.
        /// </summary>
        private void Dispose()
        {
            MsgWindow.IsHitTestVisible = false;
        }
        public DiMessage(string title, string description, string link, double top, double left)
        {
            InitializeComponent();
            ToDoOut = "";
            this.title.Text = title;
            this.description.Text = description;
            this.linkString = link;
            // An empty link means there is no link, so the button is collapsed and takes no layout
            // space.
            if(link == "")
            {
                this.linkButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            this.SetValue(Canvas.TopProperty, top);
            this.SetValue(Canvas.LeftProperty, left);
            this.noteDragger.MouseDown += new MouseButtonEventHandler(noteDragger_MouseDown);
            this.linkButton.Click += new RoutedEventHandler(linkButton_Click);
        }

        void OnFadeOut()
        {
            this.MsgWindow.Opacity = 0;
            // Hit testing is turned off only for a close request, and the request flag is cleared
            // afterwards.
            if(ToDoOut == "MsgClose")
            {
                this.Dispose(); 
            }
            ToDoOut = "";
        }

        void linkButton_Click(object sender, RoutedEventArgs e)
        {
        }

        void noteDragger_MouseDown(object sender, MouseButtonEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(NoteSurfaceMouseDownEvent, this));
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            MsgApply();
        }
        private void MsgApply()
        {
            ToDoOut = "MsgClose";
            OnFadeOut();
        }

        private void MsgWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                MsgApply();
            }
        }
    }
}
