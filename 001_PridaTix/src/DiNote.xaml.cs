using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;

namespace PridaTix
{
    public partial class DiNote : UserControl
    {
        // Routed event for the surface of the note. Used to check when a user is interacting with the note.
        public event RoutedEventHandler NoteSurfaceMouseDown
        {
            add { AddHandler(NoteSurfaceMouseDownEvent, value); }
            remove { RemoveHandler(NoteSurfaceMouseDownEvent, value); }
        }
        public static readonly RoutedEvent NoteSurfaceMouseDownEvent =
            EventManager.RegisterRoutedEvent("NoteSurfaceMouseDown", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(DiNote));
        /// <summary>
        /// True while the card is shown at its visible opacity; it stops a note being shown or
        /// hidden twice.
        /// </summary>
        public bool isVisible = false;
        string ToDoOut;

        private void Dispose()
        {
            MsgWindow.IsHitTestVisible = false;
        }

        /// <summary>
        /// Once NoteFadeDelete clears this, NoteFadeShow does nothing.
        /// </summary>
        public bool isActive = true;
        public DiNote(string title, string noteText, double top, double left)
        {
            InitializeComponent();
            // When App.InternetSources is false the voice button is hidden but keeps its layout
            // space.
            if(App.InternetSources == false)
            { 
                this.InputVoice.Visibility = System.Windows.Visibility.Hidden;
            }
            ToDoOut = "";
            this.title.Text = title;
            App.setRichText(notetext, noteText);
            // Centres the body by applying the alignment to the rich text box's current selection.
            this.notetext.Selection.ApplyPropertyValue(System.Windows.Documents.Block.TextAlignmentProperty, System.Windows.TextAlignment.Center);
            this.SetValue(Canvas.LeftProperty, left);
            this.SetValue(Canvas.TopProperty, top);
            this.noteDragger.MouseDown += new MouseButtonEventHandler(noteDragger_MouseDown);
            NoteFadeShow();
        }

        public void NoteFadeShow()
        {
            if (!isActive || isVisible) return;
            this.MsgWindow.Opacity = 0.85;
            isVisible = true;
        }
        public void NoteFadeHide()
        {
            if (!isVisible) return;
            this.MsgWindow.Opacity = 0;
            // OnFadeOut only clears this request, so hiding neither deletes the note nor turns off
            // hit testing.
            ToDoOut = "NoteHide";
            isVisible = false;
            OnFadeOut();
        }
        public void NoteFadeDelete()
        {
            isActive = false;
            // A hidden note has nothing to fade, so it is deleted at once; a visible note is
            // deleted through OnFadeOut with the NoteDelete request.
            if(!isVisible)
            {
                // Notes whose Uid is "info" are never passed to App.DeleteNote.
                if (this.Uid != "info")
                {
                    App.DeleteNote(this.title.Text);
                }
                Dispose();
            }
            else
            {
                this.MsgWindow.Opacity = 0;
                ToDoOut = "NoteDelete";
                isVisible = false;
                OnFadeOut();
            }
        }
        void noteDragger_MouseDown(object sender, MouseButtonEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(NoteSurfaceMouseDownEvent, this));
        }
        #region event listener

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            MsgApply();
        }
        private void MsgWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                MsgApply();
            }
        }

        private void MsgWindow_Click(object sender, RoutedEventArgs e)
        {
            MsgApply();
        }
        private void MsgApply()
        {
            // Reuses the attachment dialog with relabelled buttons, so that open means hide and
            // save means delete; the print button and the internal view are hidden.
            var dlg = new dlgAttachOpen();
            dlg.InternalView.Visibility = System.Windows.Visibility.Hidden;
            dlg.btnOpenCaption.Text = "Скрыть";
            dlg.btnOpenCaption.ToolTip = "Скрыть заметку (временно)";
            dlg.btnSaveCaption.Text = "Удалить";
            dlg.btnSaveCaption.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            dlg.btnSaveCaption.ToolTip = "Удалить заметку (везвозвратно)";
            dlg.btnPrint.Visibility = System.Windows.Visibility.Hidden;
            dlg.Title = "Заметка " + title.Text;
            dlg.Message.Text = "Выберите действие с заметкой";
            dlg.AttImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"/graphics/dlgNote.png", UriKind.Relative));
            App.PlaySound("dialogue");
            // App.canTopInfo stays false while the modal dialog is open and is set back to true on
            // every path out.
            App.canTopInfo = false;
            if (dlg.ShowDialog() == true)
            {
                App.canTopInfo = true;
                // The dialog reports the pressed button through its Tag, which is compared in
                // lower case.
                string btnPressed = dlg.Tag.ToString().ToLower();
                switch (btnPressed)
                {
                    case "open":
                        {
                            NoteFadeHide();
                        }
                        break;
                    case "save":
                        {
                            NoteFadeDelete();
                        }
                        break;
                    // Any other tag closes the dialog and returns early; canTopInfo was already
                    // restored above.
                    default:
                        {
                            try
                            {
                                dlg.Close();
                            }
                            catch (Exception ex)
                            {
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №375:   " + ex.Message);
                            }
                        }
                        return;
                }
            }
            App.canTopInfo = true;
            try
            {
                dlg.Close();
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №376:   " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Has the EventHandler signature so it can be attached to an event, and forwards to the
        /// parameterless OnFadeOut.
        /// </summary>
        void OnFadeOut(Object sender, EventArgs e)
        {
            OnFadeOut();
        }

        void OnFadeOut()
        {
            if(ToDoOut == "NoteDelete")
            {
                if (this.Uid != "info")
                {
                    App.DeleteNote(this.title.Text);
                }
                this.Dispose(); 
            }
            ToDoOut = "";
        }
        // Simple properties to expose the location of the note (position attached properties)
        public double Left
        {
            // The getter adds the offset from noteDragger.Left() but the setter writes only the
            // Canvas position, so reading back a value just set can differ by that offset.
            get { return (double)GetValue(Canvas.LeftProperty) + this.noteDragger.Left(); }
            set { SetValue(Canvas.LeftProperty, value); }
        }
        public double Top
        {
            get { return (double)GetValue(Canvas.TopProperty) + this.noteDragger.Top(); }
            set { SetValue(Canvas.TopProperty, value); }
        }
        private void InputVoice_Click(object sender, MouseButtonEventArgs e)
        {
            // Queued at SystemIdle, so the click handler returns before App.SpeechToText runs on
            // the dispatcher thread.
            this.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new System.Action(() =>
            {
                string addText = App.SpeechToText();
                if (addText.Length > 0)
                {
                    string Text = App.getRichText(notetext);
                    // Inserts a space only between existing and new text: "buy milk" plus "today"
                    // gives "buy milk today", while an empty note just gets "today".
                    if (Text.Length > 0) Text += " ";
                    Text += addText;
                    App.setRichText(notetext, Text);
                }
            }));
        }

        private void MainBar_MouseUp(object sender, MouseButtonEventArgs e)
        {
            App.InfoClicked = true;
        }
    }
}
