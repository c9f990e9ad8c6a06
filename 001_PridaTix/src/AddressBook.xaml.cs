/*
 * Shows the user's address books and contacts and builds a comma-separated recipient list in
 * mailTo from the chosen contacts, leaving out addresses already present in ABField. The
 * constructor copies the top-level address-book entries from App.mainform into MyAddressBook, and
 * FillGroupsTree copies the group tree the same way. _contactPanel lists the contacts of the
 * current book. AllContactsPanel accumulates contacts from App.mainform.AllContacts, deduplicated
 * by default address, and ShowMsg filters it by a keyword. ShowMsg and CloseMsg fade MsgWindow in
 * and out, and its IsHitTestVisible doubles as the "popup is open" flag. InitAB must run before
 * the all-contacts mode can show, because it fills AllContactsPanel and sets AC.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Telerik.Windows;
using Telerik.Windows.Controls;
using DP_Contacts;
using System.Windows.Threading;
using System.Threading;

namespace PridaTix {
    public partial class AddressBook : System.Windows.Controls.UserControl
    {

        #region refreshInit

        /// <summary>
        /// Scales both fade durations: 0.3 * 0.1 gives a 0.03 s fade-in and 0.4 * 0.1 gives a 0.04
        /// s fade-out.
        /// </summary>
        double Ani = 0.1;
        /// <summary>
        /// Gate for abook_group_Selected. At 0 the next group selection is forwarded and refreshes
        /// the list, at 1 further selections are ignored until a root item resets it.
        /// </summary>
        int GroupTime;

        /// <summary>
        /// Addresses already in the target field. Any address that dlgContacts.ContainsAddress
        /// finds here is left out of mailTo. It is only replaced when ShowMsg opens a closed popup.
        /// </summary>
        public string ABField = "";
        /// <summary>
        /// Result of the four recipient builders. Each builder resets it to empty first, so it
        /// never carries addresses over from an earlier call.
        /// </summary>
        public string mailTo = "";

        /// <summary>
        /// Public so outside code can reach the fade-out. Completed is wired to OnFadeOut in the
        /// constructor.
        /// </summary>
        public Storyboard FadeOutAnimation = new Storyboard();
        public DoubleAnimation FadeOut = new DoubleAnimation();

        /// <summary>
        /// Fade-in pair, targeted at MsgWindow's opacity each time ShowMsg opens the popup.
        /// </summary>
        private Storyboard FadeInAnimation = new Storyboard();
        private DoubleAnimation FadeIn = new DoubleAnimation();

        /// <summary>
        /// Set to "MsgClose" when CloseMsg starts a fade-out, and cleared again by OnFadeOut when
        /// it completes.
        /// </summary>
        string ToDoOut;

        #endregion

        /// <summary>
        /// Set to true after every recipient build, whether or not any address was added.
        /// </summary>
        public bool isSet = false;
        /// <summary>
        /// Set when Up is pressed in the search box, or in AllContactsPanel on its first row.
        /// Nothing in this class clears it.
        /// </summary>
        public bool isBack = false;
        /// <summary>
        /// True once _RefreshListAC has left at least one contact in AllContactsPanel. ShowMsg
        /// refuses the all-contacts mode while it is false.
        /// </summary>
        public bool AC = false;
        /// <summary>
        /// Reset on every ShowMsg call and set to true only when the popup goes on to open.
        /// </summary>
        public bool ContactsFounded = false;
        /// <summary>
        /// Debounce timer for the search box. It is created on first use and reused after that.
        /// </summary>
        DispatcherTimer filterTimer;
        /// <summary>
        /// Tick counter. It is reset to 0 on each keystroke and incremented by FilterTimerEvent.
        /// </summary>
        int filterTime;

        #region Functions

        /// <summary>
        /// Builds the address-book list and prepares both fade storyboards.
        /// App.mainform.MyAddressBook must already be populated, because only its items at that
        /// moment are copied.
        /// </summary>
        public AddressBook() {
            InitializeComponent();
            //========== EAS SHOW CONTACTS ==========
            Photo.SupportNonLocalUrls = true;
            // Only top-level entries are copied, not their children. Tag and Uid are shared with
            // the source, so the main form's handlers can identify the book from the copy.
            foreach (RadTreeViewItem rti in App.mainform.MyAddressBook.Items) {
                RadTreeViewItem crti = new RadTreeViewItem();
                crti.Focusable = false;
                crti.Header = rti.Header;
                crti.ToolTip = rti.Header;
                crti.FontWeight = rti.FontWeight;
                crti.Tag = rti.Tag;
                crti.Uid = rti.Uid;
                crti.IsExpanded = rti.IsExpanded;
                crti.DefaultImageSrc = "/graphics/addressbook.gif";
                // The preview events go to the main form's handlers, while Selected comes back
                // here to reload the contact list and the group tree.
                crti.PreviewSelected += App.mainform.abook_Selected;
                crti.Selected += abook_Selected;
                crti.PreviewMouseDown += App.mainform.abook_PreviewMouseDown;

                MyAddressBook.Items.Add(crti);
            }
            //========== BACK SHOW ==========
            // исходные данные
            FadeIn.From = 0;
            FadeIn.To = 1;
            // The storyboards start without a target. ShowMsg and CloseMsg set the target name and
            // property just before each Begin.
            FadeIn.Duration = new Duration(TimeSpan.FromSeconds(0.3 * Ani));
            FadeIn.AutoReverse = false;
            // анимация
            FadeInAnimation.Children.Add(FadeIn);
            //========== CLOSING ==========
            ToDoOut = "";
            // исходные данные
            FadeOut.From = 1;
            FadeOut.To = 0;
            FadeOut.Duration = new Duration(TimeSpan.FromSeconds(0.4 * Ani));
            FadeOut.AutoReverse = false;
            // анимация
            FadeOutAnimation.Children.Add(FadeOut);
            FadeOutAnimation.Completed += new EventHandler(OnFadeOut);
            //
            MsgWindow.IsHitTestVisible = false;
        }

        /// <summary>
        /// Only disables hit testing on MsgWindow. It does not stop animations or release anything.
        /// </summary>
        private void Dispose() {
            MsgWindow.IsHitTestVisible = false;
        }

        private void OnFadeOut(object sender, EventArgs e) {
            ToDoOut = "";
        }
        #endregion

        /// <summary>
        /// Mouse handler that edits the panel's primary SelectedItem in a modal ContactDisplay.
        /// CommitChanges runs only when the dialog returns true, so a cancelled edit is not
        /// written.
        /// </summary>
        private void _OpenContact(object sender, MouseButtonEventArgs e) {
            try {
                Contact c = _contactPanel.SelectedItem as Contact;
                if (c != null) {
                    ContactDisplay cd = new ContactDisplay(false);
                    cd.SourceContact = c;
                    // canTopInfo is held false for the length of the modal dialog and set back to
                    // true once it returns.
                    App.PlaySound("dialogue"); App.canTopInfo = false;
                    if (cd.ShowDialog() == true) {
                        // commit
                        c.CommitChanges();
                    }
                    App.canTopInfo = true;
                    try { cd.Close(); } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1:   " + ex.Message); }
                }
            } catch (Exception ex) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2:   " + ex.Message);
            }
        }


        private void _OnOpenContact(object sender, RoutedEventArgs e) {
            OpenContact();
        }

        private void _OnAddContact(object sender, RoutedEventArgs e) {
            MessageToContact();
        }

        private void _OnAddAllContacts(object sender, RoutedEventArgs e) {
            MessageToGroup();
        }

        /// <summary>
        /// Opens one modal dialog per selected contact, one after another. Each contact is
        /// committed only if its own dialog returns true.
        /// </summary>
        private void OpenContact() {
            if (_contactPanel.SelectedItems.Count == 0) return;
            foreach (var i in _contactPanel.SelectedItems) {
                Contact c = i as Contact;
                if (c != null) {
                    ContactDisplay cd = new ContactDisplay(false);
                    cd.SourceContact = c;
                    App.PlaySound("dialogue"); App.canTopInfo = false;
                    if (cd.ShowDialog() == true) {
                        // commit
                        c.CommitChanges();
                    }
                    App.canTopInfo = true;
                    try { cd.Close(); } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №3:   " + ex.Message); }
                }
            }
        }

        private void _SelContact(object sender, MouseButtonEventArgs e) {
            MessageToContact();
        }

        /// <summary>
        /// Builds mailTo from every contact in _contactPanel whose row is visible. Rows without a
        /// generated container are not skipped, so they still count.
        /// </summary>
        private void MessageToGroup() {
            mailTo = "";
            if (_contactPanel.Items.Count > 0) {
                List<string> _fixEmails = new List<string>();
                foreach (var i in _contactPanel.Items) {
                    Contact c = i as Contact;
                    try {
                        // A failure while looking up the container is swallowed and the contact is
                        // still processed.
                        ListViewItem lvi = _contactPanel.ItemContainerGenerator.ContainerFromItem(c) as ListViewItem;
                        if (lvi != null && lvi.Visibility != Visibility.Visible) continue;
                    } catch { }
                    if (c != null && c.EmailAddresses != null && c.EmailAddresses.Count > 0) {
                        for (int I = 0; I < c.EmailAddresses.Count; I++) {
                            EmailAddress email = c.EmailAddresses[I];
                            if (!string.IsNullOrEmpty(email.Address)) {
                                foreach (string e in App.StrToEmails(email.Address)) {
                                    // Case-insensitive duplicate check against addresses already
                                    // taken in this call. The two checks below add ABField and the
                                    // text of mailTo itself, both through
                                    // dlgContacts.ContainsAddress.
                                    if (_fixEmails.Count == 0 || _fixEmails.IndexOf(e.ToLower()) < 0) {
                                        if (ABField.Length <= 0 || !dlgContacts.ContainsAddress(ABField, e)) {
                                            if (mailTo.Length <= 0 || !dlgContacts.ContainsAddress(mailTo, e)) {
                                                // The separator is added only between two non-empty
                                                // parts, so mailTo never starts with ", ".
                                                if (mailTo.Length > 0 && e.Length > 0) mailTo += ", ";
                                                mailTo += e;
                                                _fixEmails.Add(e.ToLower());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The trailing comma is trimmed only when the result is longer than two characters, so
            // "a," stays as it is.
            mailTo = App.RemoveSpaces(mailTo);
            if (mailTo.Length > 2 && mailTo.Substring(mailTo.Length - 1) == ",") {
                mailTo = mailTo.Substring(0, mailTo.Length - 1);
            }
            isSet = true;
        }

        /// <summary>
        /// Same filtering as MessageToGroup, but over the selected contacts only. There is no
        /// visibility check, so every selected contact is used.
        /// </summary>
        public void MessageToContact() {
            mailTo = "";
            if (_contactPanel.SelectedItems.Count > 0) {
                List<string> _fixEmails = new List<string>();
                foreach (var i in _contactPanel.SelectedItems) {
                    Contact c = i as Contact;
                    if (c != null && c.EmailAddresses != null && c.EmailAddresses.Count > 0) {
                        for (int I = 0; I < c.EmailAddresses.Count; I++) {
                            EmailAddress email = c.EmailAddresses[I];
                            if (!string.IsNullOrEmpty(email.Address)) {
                                foreach (string e in App.StrToEmails(email.Address)) {
                                    if (_fixEmails.Count == 0 || _fixEmails.IndexOf(e.ToLower()) < 0) {
                                        if (ABField.Length <= 0 || !dlgContacts.ContainsAddress(ABField, e)) {
                                            if (mailTo.Length <= 0 || !dlgContacts.ContainsAddress(mailTo, e)) {
                                                if (mailTo.Length > 0 && e.Length > 0) mailTo += ", ";
                                                mailTo += e;
                                                _fixEmails.Add(e.ToLower());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            mailTo = App.RemoveSpaces(mailTo);
            if (mailTo.Length > 2 && mailTo.Substring(mailTo.Length - 1) == ",") {
                mailTo = mailTo.Substring(0, mailTo.Length - 1);
            }
            isSet = true;
        }

        private void MyAddressBook_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            
        }

        private void GridSplitter_MouseDown(object sender, MouseButtonEventArgs e) {
            
        }

        private void abook_Selected(object sender, RadRoutedEventArgs e) {
            abook_Selected();
        }

        /// <summary>
        /// Order matters. AC must be set by _RefreshListAC before ShowMsg can use all-contacts
        /// mode, then the book list and the group tree are reloaded.
        /// </summary>
        public void InitAB() {
            AC = _RefreshListAC();
            _RefreshList();
            FillGroupsTree(null, null);
        }

        private void abook_Selected() {
            try {
                _RefreshList();
                FillGroupsTree(null, null);
            } catch {

            }
        }

        /// <summary>
        /// Example: the first selection, with GroupTime at 0, forwards to the main form, refreshes
        /// the list and sets GroupTime to 1. A later call on a child item does nothing. A root
        /// item, whose ParentItem is null, puts GroupTime back to 0 in the same call, so root
        /// selections always take effect.
        /// </summary>
        private void abook_group_Selected(object sender, RadRoutedEventArgs e) {
            try {
                if (GroupTime == 0) {
                    App.mainform.abook_group_Selected(sender, e);
                    _RefreshList();
                    GroupTime = 1;
                }
                // The cast throws if sender is not a RadTreeViewItem, and that exception is
                // swallowed by the empty catch.
                if (((RadTreeViewItem)sender).ParentItem == null) {
                    GroupTime = 0;
                }
            } catch {

            }


        }

        /// <summary>
        /// Stops any running fade-in, then fades MsgWindow out only if it is marked open. Calling
        /// it while the popup is already closed does nothing.
        /// </summary>
        public void CloseMsg() {
            FadeInAnimation.Stop(this);
            if (MsgWindow.IsHitTestVisible) {
                Storyboard.SetTargetName(FadeOut, this.MsgWindow.Name);
                Storyboard.SetTargetProperty(FadeOut, new PropertyPath(UIElement.OpacityProperty));
                ToDoOut = "MsgClose";
                FadeOutAnimation.Begin(this);
                // Hit testing is turned off at once, not when the fade ends. The popup stops
                // taking input and counts as closed for the next ShowMsg right away.
                MsgWindow.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// keyword must be non-null when allcontacts is true, because its Length is read. In book
        /// mode the AllContacts area is collapsed and the popup always opens.
        /// </summary>
        public void ShowMsg(string abfield, double top, bool allcontacts, string keyword) {
            ContactsFounded = false;
            if (allcontacts) {
                // Without AC or without a keyword there is nothing to filter, so the popup is
                // closed instead of opened.
                if (AC == true && keyword.Length > 0) {
                    // On failure AllContactsStove has already called CloseMsg, so this only
                    // returns.
                    if (!AllContactsStove(allcontacts, keyword)) return;
                    ContactsFounded = true;
                } else {
                    CloseMsg(); return;
                }
            } else {
                ContactsFounded = true;
                if(AllContacts.Visibility!=Visibility.Collapsed)
                    AllContacts.Visibility = Visibility.Collapsed;
            }
            FadeOutAnimation.Stop(this);
            // abfield and top are applied only when the popup was closed. While it is open, a
            // repeated call keeps the earlier ABField and position.
            if (!MsgWindow.IsHitTestVisible) {
                ABField = abfield;
                SetValue(Canvas.TopProperty, top);
                Storyboard.SetTargetName(FadeIn, this.MsgWindow.Name);
                Storyboard.SetTargetProperty(FadeIn, new PropertyPath(UIElement.OpacityProperty));
                FadeInAnimation.Begin(this);
                MsgWindow.IsHitTestVisible = true;
            }
            // Clears the book list selection and makes sure AllContactsPanel has a row selected,
            // so Return in that panel has a contact to use.
            UpdateSel(); UpdateSelAC();
        }

        public void abook_group_PreviewSelected(object sender, RadRoutedEventArgs e) {
        }

        /// <summary>
        /// Returns true and shows the AllContacts area only when the filter leaves at least one
        /// row. Otherwise it closes the popup and returns false.
        /// </summary>
        public bool AllContactsStove(bool allcontacts, string keyword) {
            if (AC && allcontacts && keyword.Length > 0 && ACFilterWordwheel(keyword)) {
                if (AllContacts.Visibility != Visibility.Visible) {
                    AllContacts.Visibility = Visibility.Visible;
                }
                return true;
            } else {
                CloseMsg(); return false;
            }
        }

        private void _FilterWordwheel(object sender, TextChangedEventArgs e) {
            FilterWordwheel(_wordwheel.Text);
        }

        #region FilterWordwheel

        /// <summary>
        /// Each keystroke stops the running timer and restarts it. The search therefore runs one
        /// second after the last change, and the tick reads _wordwheel.Text as it is at that
        /// moment.
        /// </summary>
        private void FilterWordwheel(string keyword) {
            // Stop followed by Start restarts the one-second interval. Example: keys typed at 0 s
            // and 0.5 s lead to a single search at about 1.5 s.
            if (filterTimer!=null && filterTimer.IsEnabled) filterTimer.Stop();
            if (filterTimer == null) {
                filterTimer = new DispatcherTimer();
                filterTimer.Interval = TimeSpan.FromSeconds(1);
                filterTimer.Tick += FilterTimerEvent;
            }
            filterTime = 0;
            filterTimer.Start();
        }

        /// <summary>
        /// Runs the search once per quiet period and replaces _contactPanel's ItemsSource with the
        /// result.
        /// </summary>
        private void FilterTimerEvent(object sender, EventArgs e) {
            filterTime++;
            // filterTime is 0 on entry after each restart, so the first tick always gets past this
            // check and stops the timer.
            if (filterTime < 1) return;
            filterTimer.Stop(); filterTime = 0;
            #region action
            List<Contact> contacts = new List<Contact>();
            // An empty search box restores the full collection of the current contact manager.
            if (string.IsNullOrEmpty(_wordwheel.Text)) {
                contacts.AddRange(App.mainform._contactManager.GetContactCollection());
            } else {
                string ABPath = App.AddressBookPath;
                App.Inform("Подождите...", "Поиск контактов...");
                try {
                    string _searchStr = _wordwheel.Text;
                    foreach (Contact c in App.mainform.AllContacts) {
                        // Keeps contacts whose Path begins with App.AddressBookPath and whose
                        // default name or default address contains the text, ignoring case. A
                        // contact missing either default is tested only on the other.
                        if (c.Path.IndexOf(ABPath) == 0 && ((c.Names.Default != null && c.Names.Default.FormattedName != null && c.Names.Default.FormattedName.IndexOf(_searchStr, StringComparison.OrdinalIgnoreCase) >= 0) || (c.EmailAddresses.Default != null && c.EmailAddresses.Default.Address != null && c.EmailAddresses.Default.Address.IndexOf(_searchStr, StringComparison.OrdinalIgnoreCase) >= 0))) {
                            contacts.Add(c);
                        }
                    }
                } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1265:   " + ex.Message); }
                // Reached even after an exception, because the catch sits inside, so the wait
                // notice is always hidden.
                App.InformHide();
            }
            // A new list is assigned every time, so the previous selection in the panel is lost.
            _contactPanel.ItemsSource = contacts;
            #endregion
        }

        /// <summary>
        /// Hides each row that matches neither the name nor the default address, and shows the
        /// others. Rows with no generated container are left as they are. _i counts the hidden rows,
        /// so the return value is true only when at least one row is not hidden.
        /// </summary>
        private bool ACFilterWordwheel(string keyword) {
            if (AllContactsPanel.Items.Count == 0) return false;

            string searchStr = keyword;
            int _i = 0;
            foreach (Contact c in AllContactsPanel.Items) {
                ListViewItem lvi = AllContactsPanel.ItemContainerGenerator.ContainerFromItem(c) as ListViewItem;
                if (lvi != null) {
                    bool peek = true;
                    // If the name lookup throws, for example with no default name, peek stays true
                    // and the contact is judged by its address alone. If both throw, the row is
                    // hidden.
                    try { peek = c.Names.Default.FormattedName.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) < 0; } catch { }
                    if (peek) {
                        try { peek = c.EmailAddresses.Default.Address.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) < 0; } catch { }
                    }
                    // A matching row that is already visible and fully opaque is not touched. Only
                    // non-matching rows, and matching rows that were hidden earlier, are changed.
                    if (peek || lvi.Visibility != Visibility.Visible || lvi.Opacity != 1) {
                        if (peek) {
                            _i++;
                            lvi.IsSelected = false;
                            lvi.Visibility = Visibility.Collapsed;
                            lvi.Opacity = 0;
                        } else {
                            lvi.Visibility = Visibility.Visible;
                            lvi.Opacity = 1;
                        }
                    }
                }
            }
            // Rows with no container are never counted in _i. If no row has a container yet, the
            // result is true whenever the panel has items.
            return (AllContactsPanel.Items.Count > 0 && AllContactsPanel.Items.Count > _i);
        }


        #endregion


        #region AllContactsStuff



        private void _ACSelContact(object sender, MouseButtonEventArgs e) {
            ACMessageToContact();
        }

        /// <summary>
        /// Same recipient build as MessageToGroup, run over the visible rows of AllContactsPanel.
        /// It therefore follows the rows hidden by ACFilterWordwheel.
        /// </summary>
        private void ACMessageToGroup() {
            mailTo = "";
            if (AllContactsPanel.Items.Count > 0) {
                List<string> _fixEmails = new List<string>();
                foreach (var i in AllContactsPanel.Items) {
                    Contact c = i as Contact;
                    try {
                        ListViewItem lvi = AllContactsPanel.ItemContainerGenerator.ContainerFromItem(c) as ListViewItem;
                        if (lvi != null && lvi.Visibility != Visibility.Visible) continue;
                    } catch { }
                    if (c != null && c.EmailAddresses != null && c.EmailAddresses.Count > 0) {
                        for (int I = 0; I < c.EmailAddresses.Count; I++) {
                            EmailAddress email = c.EmailAddresses[I];
                            if (!string.IsNullOrEmpty(email.Address)) {
                                foreach (string e in App.StrToEmails(email.Address)) {
                                    if (_fixEmails.Count == 0 || _fixEmails.IndexOf(e.ToLower()) < 0) {
                                        if (ABField.Length <= 0 || !dlgContacts.ContainsAddress(ABField, e)) {
                                            if (mailTo.Length <= 0 || !dlgContacts.ContainsAddress(mailTo, e)) {
                                                if (mailTo.Length > 0 && e.Length > 0) mailTo += ", ";
                                                mailTo += e;
                                                _fixEmails.Add(e.ToLower());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            mailTo = App.RemoveSpaces(mailTo);
            if (mailTo.Length > 2 && mailTo.Substring(mailTo.Length - 1) == ",") {
                mailTo = mailTo.Substring(0, mailTo.Length - 1);
            }
            isSet = true;
        }

        /// <summary>
        /// Same recipient build as MessageToContact, run over the selection in AllContactsPanel.
        /// </summary>
        public void ACMessageToContact() {
            mailTo = "";
            if (AllContactsPanel.SelectedItems.Count > 0) {
                List<string> _fixEmails = new List<string>();
                foreach (var i in AllContactsPanel.SelectedItems) {
                    Contact c = i as Contact;
                    if (c != null && c.EmailAddresses != null && c.EmailAddresses.Count > 0) {
                        for (int I = 0; I < c.EmailAddresses.Count; I++) {
                            EmailAddress email = c.EmailAddresses[I];
                            if (!string.IsNullOrEmpty(email.Address)) {
                                foreach (string e in App.StrToEmails(email.Address)) {
                                    if (_fixEmails.Count == 0 || _fixEmails.IndexOf(e.ToLower()) < 0) {
                                        if (ABField.Length <= 0 || !dlgContacts.ContainsAddress(ABField, e)) {
                                            if (mailTo.Length <= 0 || !dlgContacts.ContainsAddress(mailTo, e)) {
                                                if (mailTo.Length > 0 && e.Length > 0) mailTo += ", ";
                                                mailTo += e;
                                                _fixEmails.Add(e.ToLower());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            mailTo = App.RemoveSpaces(mailTo);
            if (mailTo.Length > 2 && mailTo.Substring(mailTo.Length - 1) == ",") {
                mailTo = mailTo.Substring(0, mailTo.Length - 1);
            }
            isSet = true;
        }

        /// <summary>
        /// Edits AllContactsPanel's primary selection in a modal dialog and commits only when the
        /// dialog returns true.
        /// </summary>
        private void _ACOpenContact(object sender, MouseButtonEventArgs e) {
            Contact c = AllContactsPanel.SelectedItem as Contact;
            if (c != null) {
                ContactDisplay cd = new ContactDisplay(false);
                cd.SourceContact = c;
                App.PlaySound("dialogue"); App.canTopInfo = false;
                if (cd.ShowDialog() == true) {
                    // commit
                    c.CommitChanges();
                }
                App.canTopInfo = true;
                try { cd.Close(); } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №4:   " + ex.Message); }
            }
        }

        /// <summary>
        /// Opens a modal dialog for each selected contact in AllContactsPanel in turn, committing
        /// each one only on a true result.
        /// </summary>
        private void ACOpenContact() {
            if (AllContactsPanel.SelectedItems.Count == 0) return;
            var selected = AllContactsPanel.SelectedItems;
            foreach (var i in selected) {
                Contact c = i as Contact;
                if (c != null) {
                    ContactDisplay cd = new ContactDisplay(false);
                    cd.SourceContact = c;
                    App.PlaySound("dialogue"); App.canTopInfo = false;
                    if (cd.ShowDialog() == true) {
                        // commit
                        c.CommitChanges();
                    }
                    App.canTopInfo = true;
                    try { cd.Close(); } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №5:   " + ex.Message); }
                }
            }
        }

        private void _ACOnOpenContact(object sender, RoutedEventArgs e) {
            ACOpenContact();
        }

        private void _ACOnAddContact(object sender, RoutedEventArgs e) {
            ACMessageToContact();
        }

        private void _ACOnAddAllContacts(object sender, RoutedEventArgs e) {
            ACMessageToGroup();
        }

        /// <summary>
        /// Clears the book list selection so that each newly shown popup starts with nothing chosen
        /// there.
        /// </summary>
        public void UpdateSel() {
            try {
                _contactPanel.UnselectAll();
            } catch (Exception ex) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №6:   " + ex.Message);
            }
        }

        /// <summary>
        /// Acts only when the panel has items and nothing is selected. It then selects the first
        /// contact that has a generated container and stops there.
        /// </summary>
        public void UpdateSelAC() {
            try {
                if (AllContactsPanel.Items.Count > 0 && AllContactsPanel.SelectedItems != null && AllContactsPanel.SelectedItems.Count == 0) {
                    foreach (Contact c in AllContactsPanel.Items) {
                        if (c != null) {
                            var Cont = AllContactsPanel.ItemContainerGenerator.ContainerFromItem(c);
                            if (Cont != null) {
                                ((ListViewItem)Cont).IsSelected = true;
                                break;
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №7:   " + ex.Message);
            }
        }


        #endregion


        /// <summary>
        /// With no contact manager the items are cleared. Otherwise the manager's collection
        /// becomes the new ItemsSource and the selection is cleared. Any exception is swallowed.
        /// </summary>
        private void _RefreshList() {
            try {
                if (App.mainform._contactManager == null) {
                    _contactPanel.Items.Clear();
                    return;
                }
                List<Contact> cont = App.mainform._contactManager.GetContactCollection();
                _contactPanel.ItemsSource = cont;
                UpdateSel();
            } catch { }
        }

        /// <summary>
        /// Adds to AllContactsPanel, never removes, so items build up across calls. The result is
        /// false if the outer loop throws, and otherwise whether the panel has any items.
        /// </summary>
        private bool _RefreshListAC() {
            try {
                bool newCont = true;
                foreach (Contact cont in App.mainform.AllContacts) {
                    newCont = true;
                    try {
                        // Skips contacts whose default address has no "@" or starts with one. For
                        // example "@x" is at index 0 and is skipped.
                        if (cont.EmailAddresses.Default.Address.IndexOf("@") <= 0) continue;
                        foreach (Contact contact in AllContactsPanel.Items) {
                            // Exact, case-sensitive match, so "a@x" and "A@x" are both added. A
                            // missing default address on either side throws, and that contact is
                            // then not added.
                            if (contact.EmailAddresses.Default.Address == cont.EmailAddresses.Default.Address) {
                                newCont = false; break;
                            }
                        }
                    } catch { newCont = false; }
                    // Each new contact is added directly to Items, so it is seen by the duplicate
                    // check for the contacts that follow in the same loop.
                    if (newCont) AllContactsPanel.Items.Add(cont);
                }
            } catch { UpdateSelAC(); return false; }
            // Runs after a successful pass as well as from the catch, so a selection is attempted
            // either way.
            UpdateSelAC();
            return AllContactsPanel.Items.Count > 0;
        }

        /// <summary>
        /// With Ctrl held, nothing is rebuilt while a multi-selection is in progress. Otherwise
        /// mailTo is rebuilt only when exactly one contact is selected.
        /// </summary>
        private void ClickContact(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
                return;

            // With several rows selected, mailTo is left as it was.
            if (_contactPanel.SelectedItems.Count == 1)
                MessageToContact();
        }
        private void ClickAContact(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
                return;

            if (AllContactsPanel.SelectedItems.Count == 1)
                ACMessageToContact();
        }

        /// <summary>
        /// Return builds from the book list selection and Escape closes the popup. Tab or Down move
        /// focus into the list, and Up only raises isBack.
        /// </summary>
        private void _wordwheel_KeyDown(object sender, KeyEventArgs e) {
            try {
                // Passes the key to the control's own OnKeyDown before the keys below are handled.
                base.OnKeyDown(e);
                if (e.Key == Key.Return) {
                    MessageToContact();
                } else if (e.Key == Key.Escape) {
                    CloseMsg();
                } else if (e.Key == Key.Tab || e.Key == Key.Down) {
                    _contactPanel.Focus();
                }
                // Checked separately from the chain above, although Up matches none of its
                // branches.
                if (e.Key == Key.Up) {
                    isBack = true;
                }
            } catch (Exception ex) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №8:   " + ex.Message);
            }
        }

        private void AllContactsPanel_KeyDown(object sender, KeyEventArgs e) {
            try {
                base.OnKeyDown(e);
                if (e.Key == Key.Return) {
                    ACMessageToContact();
                } else if (e.Key == Key.Escape) {
                    CloseMsg();
                } else if (e.Key == Key.Up) {
                    // Up only raises isBack when the first row is selected. On other rows the list
                    // handles Up itself.
                    if (AllContactsPanel.SelectedIndex == 0) {
                        isBack = true;
                    }
                }
            } catch (Exception ex) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №9:   " + ex.Message);
            }
        }

        private void _contactPanel_KeyDown(object sender, KeyEventArgs e) {
            try {
                base.OnKeyDown(e);
                if (e.Key == Key.Return) {
                    MessageToContact();
                } else if (e.Key == Key.Escape) {
                    CloseMsg();
                } else if (e.Key == Key.Up) {
                    // Up on the first row sends focus back to the search box instead of raising
                    // isBack.
                    if (_contactPanel.SelectedIndex == 0) {
                        _wordwheel.Focus();
                    }
                }
            } catch (Exception ex) {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №10:   " + ex.Message);
            }
        }

        #region FillGroupsTree

        /// <summary>
        /// The worker thread only posts a delegate at SystemIdle priority, so every tree change
        /// runs on the UI thread. A call with mainItems null is the top-level call: it clears the
        /// local tree and takes the main form's group items as its source.
        /// </summary>
        private void FillGroupsTree(ItemCollection rootItems, ItemCollection mainItems) {
            Thread workerThread = new Thread(delegate() {
                // The work is deferred until the dispatcher is idle, so the tree fills in after
                // pending input and layout have been handled.
                Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle,
                new Action(delegate() {
                    // The captured parameters are reassigned here, so the loop below reads the
                    // main form's groups and writes into this control's tree.
                    if (mainItems == null) {
                        MyAddressBookGroups.Items.Clear(); MyAddressBookGroups.Refresh();
                        mainItems = App.mainform.MyAddressBookGroups.Items;
                        rootItems = MyAddressBookGroups.Items;
                    }
                    try {
                        if (mainItems.Count > 0) {
                            foreach (RadTreeViewItem rti in mainItems) {
                                RadTreeViewItem crti = new RadTreeViewItem();
                                crti.Focusable = false;
                                crti.Header = rti.Header;
                                crti.ToolTip = rti.Header;
                                crti.FontWeight = rti.FontWeight;
                                crti.Tag = rti.Tag;
                                crti.Uid = rti.Uid;
                                crti.DefaultImageSrc = "/Images/PridaTix/vcard_group.png";
                                crti.Selected += abook_group_Selected;
                                crti.PreviewMouseDown += App.mainform.abook_group_PreviewMouseDown;
                                rootItems.Add(crti);
                                // Each child level is queued through its own thread and idle
                                // callback. Deeper groups therefore appear in later idle passes,
                                // not at once.
                                FillGroupsTree(crti.Items, rti.Items);
                            }
                        }
                    } catch (Exception ex) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №11:   " + ex.Message); }
                }));
            });
            // Returns right away, and the tree is filled afterwards.
            workerThread.Start();
        }

        #endregion

        /// <summary>
        /// Passes the panel to App.OnSelectContacts on every selection change, including the
        /// clearing done by UpdateSel.
        /// </summary>
        private void _contactPanel_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            App.OnSelectContacts(_contactPanel);
        }

        private void AllContactsPanel_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            App.OnSelectContacts(AllContactsPanel);
        }

        /// <summary>
        /// Animates opacity and height together. Every animation uses FillBehavior.Stop, so the
        /// animated values return to their base values once each animation ends.
        /// </summary>
        private class FadeAnimator {
            private readonly DoubleAnimation _fadeIn;
            private readonly DoubleAnimation _fadeOut;
            private readonly DoubleAnimation _scaleIn;
            private readonly DoubleAnimation _scaleOut;

            public FadeAnimator(Duration duration) {
                // The same duration is shared by all four animations.
                _fadeIn = new DoubleAnimation { Duration = duration, FillBehavior = FillBehavior.Stop, From = 0, To = 1 };
                _fadeOut = new DoubleAnimation { Duration = duration, FillBehavior = FillBehavior.Stop, From = 1, To = 0 };
                _scaleIn = new DoubleAnimation { Duration = duration, FillBehavior = FillBehavior.Stop, From = 0, To = 1 };
                _scaleOut = new DoubleAnimation { Duration = duration, FillBehavior = FillBehavior.Stop, From = 1, To = 0 };
            }

            /// <summary>
            /// The height animation is cloned so that this element's From value and Completed
            /// handler stay off the shared template. It runs from ActualHeight down to 0.
            /// </summary>
            public void FadeOut(FrameworkElement element) {
                DoubleAnimation scale = _scaleOut.Clone();
                scale.From = element.ActualHeight;
                // Collapsing on completion keeps the element hidden after FillBehavior.Stop
                // restores its height and opacity.
                scale.Completed += (sender, e) => {
                    element.Visibility = Visibility.Collapsed;
                };
                element.BeginAnimation(UIElement.OpacityProperty, _fadeOut);
                element.BeginAnimation(FrameworkElement.HeightProperty, scale);
            }

            /// <summary>
            /// The element is made visible first, so that Measure can compute the DesiredSize
            /// height that becomes the target of the height animation.
            /// </summary>
            public void FadeIn(UIElement element) {
                element.Visibility = Visibility.Visible;
                DoubleAnimation scale = _scaleIn.Clone();
                // Measuring with unbounded size gives the element's natural height, which is the
                // value the height grows to from 0.
                element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                scale.To = element.DesiredSize.Height;
                element.BeginAnimation(UIElement.OpacityProperty, _fadeIn);
                element.BeginAnimation(FrameworkElement.HeightProperty, scale);
            }
        }
    }
}
