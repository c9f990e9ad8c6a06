/*
 * Keeps a borderless layer window, twice the desktop size, that holds DiNote sticky notes in an
 * observable list bound to msgItems. Notes tagged "info" are system notices: only one is kept, it
 * is updated in place and centred, and it is skipped by hide, delete and save. Other notes are
 * placed at a random width near the top, and Hide/Show/Delete fade them in bulk. SaveNotes deletes
 * the notes file and then writes each active user note back through App.CreateNote. The window
 * cancels every close request, so one instance lives on for the whole session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace PridaTix
{
    public partial class NotesLayer : Window
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        public static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        /// <summary>
        /// Each note's Uid holds its tag, and "info" marks the system notice. Every method here
        /// tests that value.
        /// </summary>
        private ObservableCollection<DiNote> NoteItems = new ObservableCollection<DiNote>();

        public NotesLayer()
        {
            InitializeComponent();
            this.Left = 0;
            this.Top = 0;
            // Twice the desktop size from the origin, so notes can sit anywhere on the screen.
            this.Width = App.deskWidth * 2;
            this.Height = App.deskHeight * 2;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Every close request is cancelled, so the layer and its notes persist until the
            // process exits.
            e.Cancel = true;
        }


        // внешние вызовы
        public void AddNote(string NoteTime, string NoteText)
        {
            // These overloads use an empty tag and position (0,0), which the full overload treats
            // as "choose a position".
            AddNote(NoteTime, NoteText, "", 0, 0);
        }

        public void AddNote(string NoteTime, string NoteText, string NoteTag)
        {
            AddNote(NoteTime, NoteText, NoteTag, 0, 0);
        }

        public void AddNote(string NoteTime, string NoteText, string NoteTag, int NoteX, int NoteY)
        {
            try
            {
                bool hasTopTag = false;
                try
                {
                    // The tag is cut at its first "top", in any case, so "infoTop" becomes "info"
                    // and also sets hasTopTag. A null tag throws here; the error is logged and a
                    // regular note is still created.
                    if (NoteTag.ToLower().IndexOf("top") >= 0) { hasTopTag = true; NoteTag = NoteTag.Substring(0, NoteTag.ToLower().IndexOf("top")); }
                    // A "top" tag first removes every info note, so the lookup below finds none
                    // and a new notice is created at the top.
                    if (hasTopTag) DeleteInfoNotes();
                    // Only one info note is kept. When one exists, its title and text are
                    // replaced, the text is centred and the method returns without adding a note.
                    // Notes visited before it get their InputVoice control shown.
                    if (NoteTag == "info" && NoteItems.Count > 0)
                    {
                        foreach (DiNote note in NoteItems)
                        {
                            if (note.Uid == "info")
                            {
                                note.title.Text = NoteTime;
                                App.setRichText(note.notetext, NoteText);
                                note.notetext.Selection.ApplyPropertyValue(Block.TextAlignmentProperty, System.Windows.TextAlignment.Center);
                                this.Refresh();
                                this.InvalidateVisual();
                                return;
                            }
                            else
                            {
                                note.InputVoice.Visibility = System.Windows.Visibility.Visible;
                            }
                        }
                    }
                }
                catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1756:   " + exc.Message); }

                if (NoteTag == "info")
                {
                    // Info notes ignore the given position: on a 1920×1080 desktop they go to X
                    // 860 and Y 440, or Y 10 for a "top" tag.
                    NoteX = App.deskWidth / 2 - 100;
                    if (hasTopTag)
                        NoteY = 10;
                    else
                        NoteY = App.deskHeight / 2 - 100;
                }
                else
                {
                    // A zero coordinate counts as unset. On a 1920-wide desktop X is drawn from
                    // 480 to 1439 and Y becomes 10, so a note cannot be placed exactly at 0.
                    if (NoteX == 0) NoteX = App.deskWidth / 4 + App.random.Next(App.deskWidth / 2);
                    if (NoteY == 0) NoteY = 10;
                }

                // DiNote takes the vertical position before the horizontal one.
                DiNote mynote = new DiNote(NoteTime, NoteText, NoteY, NoteX);
                mynote.Uid = NoteTag; // помечаем информационные записки 
                if (NoteTag == "info")
                {
                    // Info notes can't be edited or dismissed: their text ignores the mouse and
                    // the OK button is hidden.
                    mynote.notetext.IsHitTestVisible = false;
                    mynote.BtnOk.Visibility = System.Windows.Visibility.Collapsed;
                    mynote.title.Margin = new System.Windows.Thickness(0, 0, 0, 0);
                    mynote.title.Width = 180;
                }
                else
                    mynote.InputVoice.Visibility = System.Windows.Visibility.Visible;
                NoteItems.Add(mynote);
                // ItemsSource is reassigned on each add, to the same collection.
                msgItems.ItemsSource = NoteItems;
                this.Refresh();
                this.InvalidateVisual();
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1757:   " + exc.Message); }

        }

        public void HideNotes()
        {
            try
            {
                if (NoteItems.Count > 0)
                {
                    foreach (DiNote note in NoteItems)
                    {
                        // Info notes stay visible when the user's notes are hidden.
                        if (note.Uid != "info") note.NoteFadeHide();
                    }
                }
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1758:   " + exc.Message); }
        }

        public void ShowNotes()
        {
            try
            {
                if (NoteItems.Count > 0)
                {
                    foreach (DiNote note in NoteItems)
                    {
                        // Only notes whose isActive is true are faded back in, whatever their tag.
                        if (note.isActive) note.NoteFadeShow();
                    }
                }
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1759:   " + exc.Message); }
        }

        public void DeleteNotes()
        {
            try
            {
                if (NoteItems.Count == 0) return;
                // Nothing happens unless the user confirms. Info notes are never deleted here.
                if (!App.ConfirmDialogue("Удалание заметок", "Вы действительно хотите удалить все заметки?")) return;

                foreach (DiNote note in NoteItems)
                    if (note.Uid != "info") note.NoteFadeDelete();
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1760:   " + exc.Message); }
        }

        public void DeleteInfoNotes()
        {
            try
            {
                // A collection can't change inside its own foreach, so each pass removes one info
                // note, breaks and starts over, until a pass finds none.
                bool removed = true;
                while (removed)
                {
                    removed = false;
                    foreach (DiNote note in NoteItems)
                        if (note.Uid == "info" && NoteItems.Remove(note)) { removed = true; break; }
                }
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1761:   " + exc.Message); }
        }

        public bool SaveNotes()
        {
            try
            {
                // With no notes in the list, the existing notes file is left as it is.
                if (NoteItems.Count == 0) return true; // записок нет
                if (App.SafeFileExists(App.NotesPath)) App.WaitForDeleteFile(App.NotesPath);
                // If the old file could not be deleted, saving stops with false and nothing is
                // written.
                if (App.SafeFileExists(App.NotesPath)) return false; // возможно, занят по интернету

                // The file was already deleted, so if every note is info or inactive, the result
                // is no saved notes and a return of true.
                foreach (DiNote note in NoteItems)
                {
                    try
                    {
                        if (note.Uid == "info") continue;
                        if (!note.isActive) continue;
                        string noteTitle = note.title.Text.ToString();
                        string noteText = App.getRichText(note.notetext);
                        int noteX = (int)note.Left;
                        int noteY = (int)note.Top;
                        // Each note is written with its title, rich text and window position
                        // truncated to int. A failing note is logged and skipped, and the rest are
                        // still saved.
                        App.CreateNote(noteTitle, noteText, false, false, noteX, noteY);
                    }
                    catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1762:   " + exc.Message); }
                }
                return true; // сохранено успешно
            }
            catch (Exception exc) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1763:   " + exc.Message); }
            // Reached only when an error outside the per-note loop was caught.
            return false;
        }

    }
}
