/*
 * Dialog for choosing one action of a mail rule and the parameter that action needs. The
 * constructor fills the action list from eventslist, using each position as the item's Uid, and
 * reads the mailbox's mailfolders.xml into the folder list. When an existing RuleEvent is passed,
 * it then selects that action and puts its Value into the matching field. Choosing an action runs
 * Event_SelectionChanged, which shows only the input panel that action needs. OK, from the button
 * or the Enter key, checks that input and replaces EditEvent with a new RuleEvent, which the
 * caller reads once DialogResult is true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml.Linq;
using System.IO;
using System.Linq;
using DP_WPF.Controls;
using System.ComponentModel;

using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace PridaTix
{
    /// <summary>
    /// Description of dlgEvent.xaml
    /// </summary>
    public partial class dlgEvent : Window
    {
    	#region Свойства

        /// <summary>
        /// Holds the event being edited when one is passed in; btnOk_Click replaces it with a new
        /// RuleEvent and carries over only its Enabled flag, so after a true DialogResult the
        /// caller reads the result here.
        /// </summary>
        public RuleEvent EditEvent=null;  // объект редактируемого события

        /// <summary>
        /// Mailbox whose mailfolders.xml supplies the folder list and resolves folder paths; the
        /// constructor overrides the App default only when mbName is non-empty.
        /// </summary>
        public string myMailBoxName=App.myMailBoxName;
        #endregion
        public dlgEvent(string mbName,RuleEvent @event=null)
        {
            InitializeComponent();
            this.Height+=30;
            // The size is captured after the extra 30 pixels, so the ScaleValue setter scales from
            // the enlarged height.
            OrgWidth= this.Width ;
            OrgHeight= this.Height;
            // App.AppScale is a percentage, e.g. 125 gives 1.25; 100 gives 1.0, which the setter
            // ignores, so the window keeps its designed size.
            ScaleValue = ((double)App.AppScale / 100.0);
        	if(@event!=null)EditEvent=@event;
 
            if(!String.IsNullOrEmpty(mbName))
            {
            	myMailBoxName=mbName;
            }

            // заполнение значений для Событий
            try
            {
            	// сначала читаем события, 
            	// потому что индексы в поле List<string> eventslist равны Uid - в соответствии с ними заполняются и выбираются события
            	
            	var eventindex=-1;
                // Items are added in list order, so each item's position in Event equals its Uid
                // and its event code, which lets SelectedIndex serve as the code everywhere below.
                foreach (var ev in eventslist)
                {
                    eventindex++;
                    var item = new RibbonComboBoxItem() {Content = ev, Uid=eventindex.ToString()};
                    item.Image = new BitmapImage(App.StringToUri("pack://application:,,,/Images/PridaTix/confirm.png")); 
                    Event.Items.Add(item);
                }
            }
            catch {}
            // читаем папки…
            try
            {
            	var opened_mbname=myMailBoxName;
            	// The path is MailFolderPath, then the mailbox name, then mailfolders.xml; when
            	// that file does not exist the folder list stays empty.
            	var opened_mbPath=App.MailFolderPath+opened_mbname+"\\mailfolders.xml";
            	if(App.SafeFileExists(opened_mbPath)) 
            	{
                    var WEXDoc = XDocument.Load(opened_mbPath);

                    var folderslist =
                        from fld in WEXDoc.Elements("folders").Elements("folder")
                        select fld;
                    foreach (var fld in folderslist)
                    {
                        try
                        {
                            {
                                // Folders whose fEvent is virtual, in any letter case, are not
                                // offered as targets; a missing fEvent, fName or fPicture element
                                // throws, and the catch below skips only that folder.
                                if(fld.Element("fEvent").Value.ToLower()=="virtual") continue;
                                else
                                {
                                    // The folder's fEvent value becomes the item's Uid, which is
                                    // what a move-to-folder event stores as its Value and what
                                    // btnOk_Click saves.
                                    var item = new RibbonComboBoxItem() { Content = fld.Element("fName").Value, 
                                        Uid = fld.Element("fEvent").Value };

                                    var default_picturepath = "pack://application:,,,/Images/PridaTix/folder.png";
                                    // A non-empty fPicture replaces the default icon; if it cannot
                                    // be loaded as an image, the catch falls back to folder.png.
                                    if (fld.Element("fPicture").Value.ToString().Length > 0)
                                        default_picturepath = fld.Element("fPicture").Value.ToString();
                                    try
                                    {
                                        item.Image = new BitmapImage(App.StringToUri(default_picturepath));
                                    }
                                    catch
                                    {
                                        default_picturepath = "pack://application:,,,/Images/PridaTix/folder.png";
                                        item.Image = new BitmapImage(App.StringToUri(default_picturepath));
                                    }

                                    (MailFolder as ComboBox).Items.Add(item);
                                    // When editing a move-to-folder event (code 0), the folder
                                    // whose Uid equals the stored Value is preselected.
                                    if(@event!=null)
                                    if (@event.Event == 0)
                                    if (@event.Value == item.Uid) item.IsSelected = true;
                                }
                            }
                        }
	                    catch(Exception ex)
	                    {
	                    	// просто не добавляем
							if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №479:   "+ex.Message);
	                    }
                    }
            	}
            }
            catch(Exception ex)
            {
            	// может быть выведен пустой список
				if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №480:   "+ex.Message);
            }
            
            // теперь заполняем визуальные стороны события
            if(@event!=null)
            if(@event.Event>=0)
            if(@event.Event<Event.Items.Count)
            {
            	// The range check against Event.Items.Count keeps an unknown code from throwing
            	// here; Event_SelectionChanged picks the visible panel from this same index.
            	Event.SelectedIndex=@event.Event;
            	switch (@event.Event)
            	{
            		// If no listed folder matched the stored Uid, the raw value is shown as text;
            		// btnOk_Click still requires a selected item for code 0.
            		case 0: if(MailFolder.SelectedIndex<0) MailFolder.Text=@event.Value;
            		break; 
            		// Codes 2, 3 and 6, like every code without a case here, carry no parameter to
            		// show.
            		case 2:break;
            		case 3:break;
            		case 1:
            		// Codes 1 and 4 share the text field, just as they do in
            		// Event_SelectionChanged and btnOk_Click.
            		case 4: TextValue.Text=@event.Value; break;
            		case 5:
            		case 13: Contacts.Text=@event.Value; break;
            		case 6:break;
            		case 7: FilePath.Text=@event.Value; break;
            		case 8: FolderPath.Text=@event.Value; break;
            		case 15: FilePath.Text=@event.Value; break;
            	}
            }
            
        }
        
		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
            btnOk_Click();
		}
		
		/// <summary>
		/// Enter confirms through the same checks as the OK button, and Escape closes without
		/// setting DialogResult; other keys only reach the base handler.
		/// </summary>
		void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
            	base.OnKeyDown(e);
				 switch (e.Key)
                {
                        case Key.Return: btnOk_Click();
                        break; 
                        case Key.Escape: this.Close();
                        break;
                }
            }
            catch{}
        }
		
		
		void RibbonWindow_Closed(object sender, EventArgs e)
		{
            try
            {
                // Runs a full collection and waits for pending finalizers after the window closes;
                // a failure is only logged in debug mode.
                GC.Collect(); GC.WaitForPendingFinalizers();
            }
		    catch (Exception ex)
			{
				if(App.DebugMode) App.DebugMsg("СОБЫТИЕ №459:   "+ex.Message);
            }
		}
		

		void help_executed(object sender, ExecutedRoutedEventArgs e)
		{
			// The help topic is the type's full name after the first dot, e.g. PridaTix.dlgEvent
			// gives dlgEvent.
			App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".")+1));
		}

		private void help_Click(object sender, RoutedEventArgs e)
        {
        	// Passes null as the event args; help_executed does not read them.
        	help_executed(sender,null);
		}
		
		void btnCancel_Click(object sender, RoutedEventArgs e)
		{
            try
            {
            	// Setting DialogResult throws when the window was not opened with ShowDialog, so
            	// it has its own try block and Close still runs.
            	this.DialogResult=false;
            }
            catch{}
            try
            {
            	Close();
            }
            catch{}
        }

		/// <summary>
		/// Exactly one of the five parameter panels is shown for codes 0, 1, 4, 5, 13, 7, 15 and 8;
		/// every other code, and -1 when nothing is selected, hides them all. This grouping must
		/// match the switches in the constructor and btnOk_Click.
		/// </summary>
		void Event_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
            try
            {
                switch (Event.SelectedIndex)
                {
                    case 0:  // Перемещение письма в папку
                        evTextValue.Visibility = Visibility.Hidden;
                        evContacts.Visibility = Visibility.Hidden;
                        evFilePath.Visibility = Visibility.Hidden;
                        evFolderPath.Visibility = Visibility.Hidden;
                        evMailFolder.Visibility = Visibility.Visible;
                        break;
                    case 1:  // Показать текст
                    case 4:  // Ответ по шаблону
                        evMailFolder.Visibility = Visibility.Hidden;
                        evContacts.Visibility = Visibility.Hidden;
                        evFilePath.Visibility = Visibility.Hidden;
                        evFolderPath.Visibility = Visibility.Hidden;
                        evTextValue.Visibility = Visibility.Visible;
                        break;
                    case 5:  // Сохранить контакты   
                    case 13: // переслать по адресу
                        evMailFolder.Visibility = Visibility.Hidden;
                        evTextValue.Visibility = Visibility.Hidden;
                        evFilePath.Visibility = Visibility.Hidden;
                        evFolderPath.Visibility = Visibility.Hidden;
                        evContacts.Visibility = Visibility.Visible;
                        break;
                    case 7:  // запустить программу
                    case 15: // Открыть вложения в программе
                        evMailFolder.Visibility = Visibility.Hidden;
                        evTextValue.Visibility = Visibility.Hidden;
                        evContacts.Visibility = Visibility.Hidden;
                        evFolderPath.Visibility = Visibility.Hidden;
                        evFilePath.Visibility = Visibility.Visible;
                        break;
                    case 8:  // сохранить вложения
                        evMailFolder.Visibility = Visibility.Hidden;
                        evTextValue.Visibility = Visibility.Hidden;
                        evContacts.Visibility = Visibility.Hidden;
                        evFilePath.Visibility = Visibility.Hidden;
                        evFolderPath.Visibility = Visibility.Visible;
                        break;
                    default:
                        evMailFolder.Visibility = Visibility.Hidden;
                        evTextValue.Visibility = Visibility.Hidden;
                        evContacts.Visibility = Visibility.Hidden;
                        evFilePath.Visibility = Visibility.Hidden;
                        evFolderPath.Visibility = Visibility.Hidden;
                        break;
                }
            }
            catch { }
		}

        void btnBrowseFilePath_Click(object sender, RoutedEventArgs e)
        {
            // The filter limits the choice to .exe and .com files; the path is taken only when
            // that file exists, so an empty or missing path leaves FilePath unchanged.
            var path = App.dlgOpenFileName(new System.Windows.Interop.WindowInteropHelper(this).Handle, "", "Приложение|*.exe; *.com");
            if (App.SafeFileExists(path))
                FilePath.Text = path;
        }

        void btnBrowseFolderPath_Click(object sender, RoutedEventArgs e)
        {
            // A trailing backslash is always appended, so an empty result becomes a single
            // backslash, which the length check drops; a path that is not an existing directory is
            // also ignored.
            string path = App.dlgFolderPath(new System.Windows.Interop.WindowInteropHelper(this).Handle, "Укажите путь для сохранения...") + "\\";
            if (path.Length < 3) return;
            if (System.IO.Directory.Exists(path))
                FolderPath.Text = path;
        }
        
        void btnBrowseContacts_Click(object sender, RoutedEventArgs e)
        {
            // A null result leaves the current recipients as they are.
            var contstr=App.ContactsDialogue(Contacts.Text, "Укажите получателей");
            if(contstr!=null) Contacts.Text=contstr;
        }


        /// <summary>
        /// Shared by the OK button and the Enter key. It reads the parameter for the selected code,
        /// and if that parameter is missing it shows a message and keeps the dialog open. Otherwise
        /// it builds a new RuleEvent and sets DialogResult to true. Any exception is swallowed, and
        /// the dialog then stays open.
        /// </summary>
        void btnOk_Click()
        {
            try
            {
                string val = null;

                switch (Event.SelectedIndex)
                {
                    case 0:   // Перемещение письма в папку
                        // When no folder is selected the user is told and the dialog stays open.
                        var selFolder = MailFolder.SelectedItem as RibbonComboBoxItem;
                        if (selFolder == null)
                        {
                            App.InformDialogue("Внимание!", "Укажите значение параметра!");
                            return;
                        }
                        // The folder's Uid, taken from its fEvent element, is stored rather than
                        // its display name; EventToString turns it back into a header.
                        val= selFolder.Uid;
                        break;
                    case 1:  // Показать текст
                    case 4:  // Ответ по шаблону
                        val = TextValue.Text;
                        break;
                    case 5:  // Сохранить контакты   
                    case 13: // переслать по адресу
                    	val=Contacts.Text;
                        break;
                    case 7:  // запустить программу
                    case 15: // Открыть вложения в программе
                        val = FilePath.Text;
                        break;
                    case 8:  // сохранить вложения
                        val = FolderPath.Text;
                        break;
                }

                // With nothing selected the switch above matched no case, which is why this check
                // can safely come after it.
                if (Event.SelectedIndex < 0)
                {
                    App.InformDialogue("Внимание!", "Выберите событие для действия!");
                    return;
                }
                if (val != null)
                {
                    // Only spaces are stripped, so a value of three spaces is rejected while a
                    // tab-only value passes; codes without a parameter leave val null and store an
                    // empty string.
                    if (val.Replace(" ", "").Length == 0)
                    {
                        App.InformDialogue("Внимание!", "Укажите значение параметра!");
                        return;
                    }
                }
                else val = "";
                
                var enab=true;
                // A new event starts enabled; an edited one keeps its own Enabled flag.
                if(EditEvent!=null) enab=EditEvent.Enabled;
                EditEvent = new RuleEvent(enab, Event.SelectedIndex, val);
                DialogResult = true;
            }
            catch { }
        }

		private void MailFolder_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
        	// Shows the full path of the chosen folder, found from its Uid in this mailbox, and
        	// repeats it in the tooltip.
        	var fldItem=MailFolder.SelectedItem as RibbonComboBoxItem;
        	if(fldItem==null) return;
        	var fldId=fldItem.Uid;
			MailFolderPath.Text=App.getMailFolderPath(fldId,myMailBoxName);
			MailFolderPath.ToolTip=MailFolderPath.Text;
		}
    }
}
