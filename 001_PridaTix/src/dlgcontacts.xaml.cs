/*
 * Provides a modal picker that builds a comma-separated list of e-mail recipients from the address
 * books held by App.mainform. The constructor copies the main window's address-book list and group
 * tree into local trees, binds the contact list to the main window's contact manager and scales
 * the window by App.AppScale. Typing in _wordwheel hides non-matching contacts. Selecting contacts
 * or using the add-all action appends their addresses to AddressList, with mailTo as the working
 * string. OK accepts only when AddressList contains an '@' after its first character; otherwise it
 * first tries to add the selected contacts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Interop;

using System.Management;

using K = System.Windows.Input.Key;
using System.Windows.Media.Animation;
using Telerik.Windows;
using Telerik.Windows.Controls;
using DP_Contacts;

namespace PridaTix
{
    public partial class dlgContacts : Window
    {
        #region ScaleValue

        /// <summary>
        ///     The <see cref="ScaleValue" /> dependency property's name.
        /// </summary>
        public const string ScaleValuePropertyName = "ScaleValue";

        /// <summary>
        ///     Gets or sets the value of the <see cref="ScaleValue" />
        ///     property. This is a dependency property.
        /// </summary>
        public double ScaleValue
        {
            // Reads the dependency property value, which defaults to 1 in the registration below
            // and which the coercion keeps at or above 0.1.
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // A value of exactly 1 returns before anything is stored, so the property, the
                // scale transform and the window size stay as they were.
                if(value == 1)
                    return;

                SetValue(ScaleValueProperty, value);
                // Both axes take the same factor, so the content grows or shrinks without
                // distortion.
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                // The size comes from the dimensions captured in the constructor, not the current
                // size, so repeated assignments do not compound; e.g. OrgWidth 250 at 1.25 gives
                // 312.5.
                double w = OrgWidth * value;
                double h = OrgHeight * value;

                // Each dimension is clamped on its own to the desktop size held by App, so a large
                // factor can change the window's aspect ratio while the content keeps the full
                // scale.
                if (w >= App.deskWidth)
                    w = App.deskWidth;
                if (h >= App.deskHeight)
                    h = App.deskHeight;

                this.Width = w;
                this.Height = h;
            }
        }

        /// <summary>
        ///     Identifies the <see cref="ScaleValue" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register(
                "ScaleValue",
                typeof(double),
                typeof(dlgContacts),
                new UIPropertyMetadata(1d, OnScaleValueChanged, OnCoerceScaleValue));

        /// <summary>
        ///     Coerces the <see cref="ScaleValue" /> value that should be
        ///     assigned to the property.
        /// </summary>
        /// <param name="value">
        ///     The value that is being assigned to the property.
        /// </param>
        /// <returns>
        ///     The coerced value.
        /// </returns>
        protected virtual double OnCoerceScaleValue(double value)
        {
            // NaN is mapped to 1, the unscaled factor.
            if (double.IsNaN(value))
                return 1;

            // Only a lower bound applies: 0.05 becomes 0.1, while any larger value passes through
            // unchanged.
            value = Math.Max(0.1, value);

            return value;
        }

        /// <summary>
        ///     Called when the <see cref="ScaleValue" /> property
        ///     value has changed.
        /// </summary>
        /// <param name="oldValue">The old value of the property.</param>
        /// <param name="newValue">The new value of the property.</param>
        protected virtual void OnScaleValueChanged(
            double oldValue, double newValue)
        {
        }

        /// <summary>
        ///     Handles changes to the <see cref="ScaleValue" />
        ///     property.
        /// </summary>
        /// <param name="d">
        ///     The <see cref="DependencyObject" /> on which
        ///     the property has changed value.
        /// </param>
        /// <param name="e">
        ///     Event data that is issued by any event that
        ///     tracks changes to the effective value of this property.
        /// </param>
        private static void OnScaleValueChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // WPF calls this static callback, which forwards to the instance virtual overload so a
            // derived class can react to changes; other object types are ignored.
            var target = d as dlgContacts;
            if (target != null)
                target.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        ///     Coerces the <see cref="ScaleValue" /> value that should be
        ///     assigned to the property.
        /// </summary>
        /// <param name="o">
        ///     The <see cref="DependencyObject" /> on which
        ///     the property has changed value.
        /// </param>
        /// <param name="value">
        ///     The value that is being assigned to the property.
        /// </param>
        /// <returns>
        ///     The coerced value.
        /// </returns>
        private static object OnCoerceScaleValue(
            DependencyObject o, object value)
        {
            // Static coercion adapter: for a dlgContacts the instance overload decides, and any
            // other object gets the value back unchanged.
            var target = o as dlgContacts;
            if (target != null)
                return target.OnCoerceScaleValue((double)value);
            return value;
        }

        #endregion

        /// <summary>
        /// The order of steps matters: the height is enlarged, then the original size is captured,
        /// then the scale is applied, because the ScaleValue setter multiplies OrgWidth and
        /// OrgHeight.
        /// </summary>
        public dlgContacts()
        {
            // Required to initialize variables
            InitializeComponent();

            // The extra 30 is added before the height is captured, so it is scaled too; e.g. 640
            // becomes 670, and at scale 1.2 that gives 804.
            this.Height += 30;
            OrgWidth = this.Width;
            OrgHeight = this.Height;
            // AppScale is a percentage: 125 becomes a factor of 1.25.
            ScaleValue = App.AppScale / 100d;

            // The recipient list always starts empty, so btnOk_Click sees only what is added in
            // this dialog.
            AddressList.Text = "";
            Photo.SupportNonLocalUrls = true;

            //загоняем копию Mymail.AddressBook
            foreach (RadTreeViewItem item1 in App.mainform.MyAddressBook.Items)
            {
                // Only top-level items of the main address book are copied. Each copy keeps the
                // source's Header, Tag and Uid, so the main window's handlers can resolve it to
                // the same book.
                RadTreeViewItem item = new RadTreeViewItem();
                item.Focusable = false;
                item.Header = item1.Header;
                item.ToolTip = item1.Header;
                item.FontWeight = item1.FontWeight;
                item.Tag = item1.Tag;
                item.Uid = item1.Uid;
                item.IsExpanded = item1.IsExpanded;
                item.IsSelected = item1.IsSelected;
                item.DefaultImageSrc = "/graphics/addressbook.gif";
                // The main window's PreviewSelected handler runs first and switches its own state,
                // and the local Selected handler then reloads contacts and groups from that state.
                item.PreviewSelected += new EventHandler<RadRoutedEventArgs>(App.mainform.abook_Selected);
                item.Selected += new EventHandler<RadRoutedEventArgs>(abook_Selected);
                item.PreviewMouseDown += new MouseButtonEventHandler(App.mainform.abook_PreviewMouseDown);
                MyAddressBook.Items.Add(item);
            }

            // Binds the contact list first; FillGroupsTree(null, null) then rebuilds the whole
            // group tree from its root.
            _RefreshList();

            FillGroupsTree(null, null);

            
        }

        /// <summary>
        /// Evaluated once at construction; App.defContactListMode equal to 1 means list view.
        /// </summary>
        public bool ContactsViewList = (App.defContactListMode == 1);
        public bool AC = false;
        /// <summary>
        /// Working copy of the recipient string that MessageToGroup and MessageToContact rebuild
        /// from AddressList.Text and write back to it.
        /// </summary>
        public string mailTo = "";
        /// <summary>
        /// Gate for abook_group_Selected: 0 means the next Selected event is forwarded to the main
        /// window, 1 means it is skipped.
        /// </summary>
        private int GroupTime = 0;

        /// <summary>
        /// These defaults are overwritten in the constructor with the window's actual size.
        /// </summary>
        private double OrgWidth = 250;
        private double OrgHeight = 640;

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            //если в списке адресов нет собаки, попробуем найти собачку
            if (AddressList.Text.IndexOf("@") < 0)
                MessageToContact();

            if (AddressList.Text.IndexOf("@") <= 0)
            {
                // Spaces are removed only to tell an empty entry from a malformed one, and each
                // case gets its own warning.
                if (string.IsNullOrEmpty(AddressList.Text.Replace(" ", "")))
                    App.WarningDialogue("Не указан e-mail адрес получателя!");
                else
                    App.WarningDialogue("Неверно указан e-mail адрес получателя!");
                return;
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true to the
            // caller, which then reads AddressList or mailTo.
            DialogResult = true;
        }

        /// <summary>
        /// Enter goes through the same validation as the OK button (with null event args) and
        /// Escape closes without a result. Any exception is swallowed.
        /// </summary>
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);

                switch (e.Key)
                {
                    case K.Return:  //Enter
                        btnOk_Click(sender, null);
                        break;
                    case K.Escape: //Esc
                        this.Close();
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Mouse handler that opens only the primary SelectedItem, while OpenContact opens every
        /// selected contact.
        /// </summary>
        private void _OpenContact(object sender, MouseButtonEventArgs e)
        {
            Contact contact = _contactPanel.SelectedItem as Contact;
            if (contact != null)
            {
                ContactDisplay cd = new ContactDisplay(false) { SourceContact = contact };
                App.PlaySound("dialogue");
                // canTopInfo is cleared while the modal ContactDisplay is open and restored after
                // ShowDialog returns, whatever the result.
                App.canTopInfo = false;
                if (cd.ShowDialog() == true)
                {
                    // Changes are committed only when the editor returns true; otherwise the
                    // contact is left as it was.
                    contact.CommitChanges();
                }
                App.canTopInfo = true;
                // Close runs after ShowDialog has returned, so a failure here is only logged, and
                // only in debug mode.
                try { cd.Close(); }
                catch (Exception er) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №452:   " + er.Message); }
            }
        }
        private void _OnOpenContact(object sender, RoutedEventArgs e)
        {
            OpenContact();
        }
        private void _OnAddContact(object sender, RoutedEventArgs e)
        {
            MessageToContact();
        }

        /// <summary>
        /// Opens one modal editor per selected item, one after another, and skips items that are
        /// not Contact.
        /// </summary>
        private void OpenContact()
        {
            if (_contactPanel.SelectedItems.Count == 0)
                return;

            foreach (object item in _contactPanel.SelectedItems)
            {
                Contact contact = item as Contact;
                if (contact != null)
                {
                    ContactDisplay cd = new ContactDisplay(false) { SourceContact = contact };
                    App.PlaySound("dialogue");
                    App.canTopInfo = false;
                    if (cd.ShowDialog() == true)
                    {
                        contact.CommitChanges();
                    }
                    App.canTopInfo = true;
                    try { cd.Close(); }
                    catch (Exception er) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №453:   " + er.Message); }
                }
            }
        }
        private void _SelContact(object sender, MouseButtonEventArgs e)
        {
            MessageToContact();
        }

        private void MyAddressBook_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void GridSplitter_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Reloads the contact list and the group tree after the main window's PreviewSelected
        /// handler has switched books; errors are ignored.
        /// </summary>
        void abook_Selected(object sender, RadRoutedEventArgs e)
        {
            try
            {
                _RefreshList();
                FillGroupsTree(null, null);
            }
            catch { }
        }
        /// <summary>
        /// Only an event that finds GroupTime at 0 is forwarded and refreshes the list, and it then
        /// sets GroupTime to 1. A top-level item (ParentItem null) resets it to 0. Trace: a nested
        /// group selected at 0 is forwarded and leaves 1, so later events are skipped until a
        /// top-level item's event resets the gate.
        /// </summary>
        void abook_group_Selected(object sender, RadRoutedEventArgs e)
        {
            try
            {
                if (GroupTime == 0)
                {
                    App.mainform.abook_group_Selected(sender, e);
                    _RefreshList();
                    GroupTime = 1;
                }

                if (((RadTreeViewItem)sender).ParentItem == null)
                    GroupTime = 0;
            }
            catch { }
        }

        /// <summary>
        /// Recursively mirrors the main window's group tree. A null mainItems marks the root call,
        /// which clears the local tree and starts from the main window's root collection. Any
        /// exception ends the copy silently and leaves a partial tree.
        /// </summary>
        private void FillGroupsTree(ItemCollection rootItems, ItemCollection mainItems)
        {
            if (mainItems == null)
            {
                MyAddressBookGroups.Items.Clear();
                MyAddressBookGroups.Refresh();
                mainItems = App.mainform.MyAddressBookGroups.Items;
                rootItems = MyAddressBookGroups.Items;
            }
            try
            {
                if (mainItems.Count > 0)
                    foreach (RadTreeViewItem item1 in mainItems)
                    {
                        RadTreeViewItem item = new RadTreeViewItem();
                        item.Focusable = false;
                        item.Header = item1.Header;
                        item.ToolTip = item1.Header;
                        item.FontWeight = item1.FontWeight;
                        item.Tag = item1.Tag;
                        item.Uid = item1.Uid;
                        item.IsSelected = item1.IsSelected;
                        item.DefaultImageSrc = @"/Images/PridaTix/vcard_group.png";
                        item.Selected += new EventHandler<RadRoutedEventArgs>(abook_group_Selected);
                        item.PreviewMouseDown += new MouseButtonEventHandler(App.mainform.abook_group_PreviewMouseDown);

                        rootItems.Add(item);
                        // Recurses into the children, so the local tree has the same depth as the
                        // main window's tree.
                        FillGroupsTree(item.Items, item1.Items);
                    }
            }
            catch { }
        }

        /// <summary>
        /// Re-filters on every change of the search text.
        /// </summary>
        private void _FilterWordwheel(object sender, TextChangedEventArgs e)
        {
            FilterWordwheel(_wordwheel.Text);
        }
        #region ControlsLib Source Code

        /// <summary>
        /// A contact stays visible if its default formatted name or default address contains the
        /// keyword, ignoring case. An empty keyword matches any non-null text, since IndexOf("") is
        /// 0, so only contacts with neither default are hidden.
        /// </summary>
        private void FilterWordwheel(string keyword)
        {
            var _animator = new FadeAnimator(new Duration(TimeSpan.FromMilliseconds(200)));

            string filter = keyword;

            foreach (Contact item in _contactPanel.Items)
            {
                // ContainerFromItem returns null for items that have no generated container yet,
                // and such items keep their current state.
                var listViewItem = _contactPanel.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                if (listViewItem != null)
                {
                    bool behaviorCondition =
                    ((item.Names.Default == null || (item.Names.Default.FormattedName ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) &&
                     (item.EmailAddresses.Default == null || (item.EmailAddresses.Default.Address ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0));

                    if (behaviorCondition)
                    {
                        // Hidden items are also deselected, so MessageToContact and OpenContact,
                        // which read SelectedItems, do not act on contacts the filter has hidden.
                        listViewItem.IsSelected = false;
                        listViewItem.Visibility = Visibility.Collapsed;
                        listViewItem.Opacity = 0;
                        continue;
                    }
                    listViewItem.Visibility = Visibility.Visible;
                    listViewItem.Opacity = 1.0;
                }
            }
        }

        /// <summary>
        /// Return and Escape call CloseMsg, whose body is empty. Tab and Down move the focus into
        /// the contact list.
        /// </summary>
        private void _wordwheel_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
                if ((e.Key == K.Return) | (e.Key == K.Escape))
                    CloseMsg();
                else
                    if ((e.Key == K.Tab) | (e.Key == K.Down))
                        _contactPanel.Focus();
            }
            catch { }
        }
        /// <summary>
        /// Only Up has an effect here: it returns the focus to the search box.
        /// </summary>
        private void _contactPanel_KeyDown(object sender, KeyEventArgs e)
        {
            #region switch key
            try
            {
                base.OnKeyDown(e);
                switch (e.Key)
                {
                    case K.Return:  //Enter
                    case K.Escape:  //Esc
                        break;
                    case K.Up: //Up
                        _wordwheel.Focus();
                        break;
                    default: //
                        break;
                }
            }
            catch { }
            #endregion
        } // switch key

        /// <summary>
        /// With no contact manager the list is unbound and emptied. Otherwise it is bound to the
        /// collection the manager returns, and any exception leaves the list unchanged.
        /// </summary>
        private void _RefreshList()
        {
            try
            {
                if (App.mainform._contactManager == null)
                {
                    _contactPanel.ItemsSource = null;
                    _contactPanel.Items.Clear();
                    return;
                }
                _contactPanel.ItemsSource = App.mainform._contactManager.GetContactCollection();
            }
            catch { }
        }
        /// <summary>
        /// Adds the addresses of all contacts currently shown, not just the selected ones.
        /// </summary>
        private void _OnAddAllContacts(object sender, RoutedEventArgs e)
        {
            MessageToGroup();
        }
        private void CloseMsg()
        {
        }

        private void MessageToGroup()
        {
            try
            {
                #region если есть выделенная группа и получатели точно проставляем
                mailTo = AddressList.Text;
                if (_contactPanel.Items.Count > 0)
                    foreach (var item in _contactPanel.Items)
                    {
                        Contact contact = item as Contact;
                        try
                        {
                            // A contact with no generated container counts as visible; only a
                            // container that exists and is not Visible is skipped.
                            var listViewItem = _contactPanel.ItemContainerGenerator.ContainerFromItem(contact) as ListViewItem;
                            if (listViewItem != null)
                                if (listViewItem.Visibility != Visibility.Visible)
                                    continue;
                        }
                        catch { }
                        if (contact != null)
                        {
                            if (contact.EmailAddresses != null)
                            {
                                if (contact.EmailAddresses.Count > 0)
                                {
                                    // A contact can hold several EmailAddress entries, and
                                    // App.StrToEmails may split one stored entry into several
                                    // addresses.
                                    for (int i = 0; i < contact.EmailAddresses.Count; i++)
                                    {
                                        EmailAddress email = contact.EmailAddresses[i];
                                        if (!string.IsNullOrEmpty(email.Address))
                                            foreach (string ax in App.StrToEmails(email.Address))
                                            if (ax.Length > 0)
                                            {
                                                // Case-insensitive match against each listed address,
                                                // so an address already typed in any letter case is
                                                // not appended a second time.
                                                if (mailTo.Length <= 0 || !ContainsAddress(mailTo, ax))
                                                {
                                                    if (mailTo.Length > 0)
                                                        mailTo = mailTo + ", ";
                                                    mailTo = mailTo + ax;
                                                }
                                            }
                                    }
                                }
                            }
                        }
                    }

                mailTo = App.RemoveSpaces(mailTo);
                if (mailTo.Length > 2)
                    if (mailTo.Substring(mailTo.Length - 1) == ",")
                        mailTo = mailTo.Substring(0, mailTo.Length - 1);
                AddressList.Text = mailTo;
                #endregion
            }
            catch (Exception er)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №454:   " + er.Message);
            }
        }
        /// <summary>
        /// Same build as MessageToGroup, but it takes only the selected items and does no
        /// visibility check, relying on the filter deselecting hidden items.
        /// </summary>
        private void MessageToContact()
        {
            try
            {
                #region тут проставляем выбранных мудаков
                mailTo = AddressList.Text;
                if (_contactPanel.SelectedItems.Count > 0)
                    foreach (var item in _contactPanel.SelectedItems)
                    {
                        Contact contact = item as Contact;
                        if (contact != null)
                        {
                            if (contact.EmailAddresses != null)
                            {
                                if (contact.EmailAddresses.Count > 0)
                                {
                                    for (int i = 0; i < contact.EmailAddresses.Count; i++)
                                    {
                                        EmailAddress email = contact.EmailAddresses[i];
                                        if (!string.IsNullOrEmpty(email.Address))
                                            foreach (string ax in App.StrToEmails(email.Address))
                                            if (ax.Length > 0)
                                            {
                                                // Case-insensitive match against each listed address,
                                                // so an address already typed in any letter case is
                                                // not appended a second time.
                                                if (mailTo.Length <= 0 || !ContainsAddress(mailTo, ax))
                                                {
                                                    if (mailTo.Length > 0)
                                                        mailTo = mailTo + ", ";
                                                    mailTo = mailTo + ax;
                                                }
                                            }
                                    }
                                }
                            }
                        }
                    }

                mailTo = App.RemoveSpaces(mailTo);
                if (mailTo.Length > 2)
                    if (mailTo.Substring(mailTo.Length - 1) == ",")
                        mailTo = mailTo.Substring(0, mailTo.Length - 1);
                AddressList.Text = mailTo;
                #endregion
            }
            catch (Exception er)
            {
                if (App.DebugMode)
                    App.DebugMsg("СОБЫТИЕ №455:   " + er.Message);
            }
        }

        internal static bool ContainsAddress(string list, string address)
        {
            foreach (string part in App.StrToEmails(list))
                if (string.Equals(part.Trim(), address.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// The tooltip mirrors the current recipients, or shows a placeholder when the text is
        /// blank apart from spaces.
        /// </summary>
        private void AddressList_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (AddressList.Text.Replace(" ", "").Length > 0)
                AddressList.ToolTip = "ВЫБРАНО:   " + AddressList.Text;
            else
                AddressList.ToolTip = "Пока ничего не выбрано";
        }

        #endregion

        /// <summary>
        /// Forces a full collection and waits for finalizers when the window closes, and logs any
        /// error only in debug mode.
        /// </summary>
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception er) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №456:   " + er.Message); }
        }

        /// <summary>
        /// Each step has its own try: setting DialogResult throws InvalidOperationException when
        /// the window was not shown modally, and Close is still attempted.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DialogResult = false;
            }
            catch (Exception er) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №457:   " + er.Message); }
            try { this.Close(); }
            catch (Exception er) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №458:   " + er.Message); }
        }

        private void _contactPanel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Add is enabled only while at least one contact is selected; App.OnSelectContacts is
            // then told about the list.
            btnAdd.IsEnabled = ((_contactPanel.SelectedItems != null) && (_contactPanel.SelectedItems.Count > 0));
            App.OnSelectContacts(_contactPanel);
        }

        /// <summary>
        /// False until the first SetContactsView call, so the first call always applies a template
        /// even if isList equals the current mode.
        /// </summary>
        private bool firstSetContactsView = false;

        /// <summary>
        /// List mode uses the listViewTemplate2 view and the listPanelTemplate2 panel. Tile mode
        /// clears View and uses gridPanelTemplate2. Later calls act only when the mode actually
        /// changes.
        /// </summary>
        public void SetContactsView(bool isList)
        {
            try
            {

                if (firstSetContactsView == false ||
                    (firstSetContactsView == true && isList != ContactsViewList))
                {
                    if (isList == false)
                    {
                        _contactPanel.View = null;
                        _contactPanel.ItemsPanel = FindResource("gridPanelTemplate2") as ItemsPanelTemplate;
                    }
                    else
                    {
                        _contactPanel.View = FindResource("listViewTemplate2") as ViewBase;
                        _contactPanel.ItemsPanel = FindResource("listPanelTemplate2") as ItemsPanelTemplate;
                    }

                    ContactsViewList = isList;
                    // Clearing the search text fires _FilterWordwheel with an empty keyword, which
                    // re-shows the contacts under the new template.
                    _wordwheel.Text = "";

                    if (firstSetContactsView == false)
                        firstSetContactsView = true;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The header currently sorted and its arrow adorner. Both are null until the first header
        /// click.
        /// </summary>
        GridViewColumnHeader listViewSortCol = null;
        SortAdorner2 listViewSortAdorner = null;
        /// <summary>
        /// The header's Tag holds the property path to sort by. At most one SortDescription is
        /// active, and the old adorner is removed before a new one is added.
        /// </summary>
        private void lvUsersColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = (sender as GridViewColumnHeader);
            string sortBy = column.Tag.ToString();
            if (listViewSortCol != null)
            {
                AdornerLayer.GetAdornerLayer(listViewSortCol).Remove(listViewSortAdorner);
                _contactPanel.Items.SortDescriptions.Clear();
            }

            ListSortDirection newDir = ListSortDirection.Ascending;
            // Only a repeat click on the same column that is currently ascending switches to
            // descending. Any other click sorts ascending, so a third click on the same header
            // goes back to ascending.
            if (listViewSortCol == column && listViewSortAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            listViewSortCol = column;
            listViewSortAdorner = new SortAdorner2(listViewSortCol, newDir);
            AdornerLayer.GetAdornerLayer(listViewSortCol).Add(listViewSortAdorner);
            _contactPanel.Items.SortDescriptions.Add(new SortDescription(sortBy, newDir));
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        #region Animations

        /// <summary>
        /// Holds four template animations with FillBehavior.Stop. When an animation ends, the
        /// property returns to its base value, so the visible end state comes from Visibility.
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
                    FillBehavior = FillBehavior.Stop,
                    From = 0,
                    To = 1
                };

                _fadeOut = new DoubleAnimation
                {
                    Duration = duration,
                    FillBehavior = FillBehavior.Stop,
                    From = 1,
                    To = 0
                };

                _scaleIn = new DoubleAnimation
                {
                    Duration = duration,
                    FillBehavior = FillBehavior.Stop,
                    From = 0,
                    To = 1
                };

                _scaleOut = new DoubleAnimation
                {
                    Duration = duration,
                    FillBehavior = FillBehavior.Stop,
                    From = 1,
                    To = 0
                };
            }

            public void FadeOut(FrameworkElement element)
            {
                // The template is cloned so the shared instance is not changed. The height runs
                // from the current ActualHeight to 0, and Completed collapses the element so it
                // stays hidden once the animated values revert.
                var scaleAnimation = _scaleOut.Clone();
                scaleAnimation.From = element.ActualHeight;
                scaleAnimation.Completed += (sender, e) => element.Visibility = Visibility.Collapsed;
                element.BeginAnimation(OpacityProperty, _fadeOut);
                element.BeginAnimation(HeightProperty, scaleAnimation);
            }

            public void FadeIn(UIElement element)
            {
                // The element is made visible before Measure, because a collapsed element measures
                // to zero height.
                element.Visibility = Visibility.Visible;
                var heightAnimation = _scaleIn.Clone();
                // Measuring with unlimited space gives the element's natural height, which becomes
                // the target of the height animation.
                element.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                heightAnimation.To = element.DesiredSize.Height;
                element.BeginAnimation(OpacityProperty, _fadeIn);
                element.BeginAnimation(HeightProperty, heightAnimation);
            }
        }

        #endregion
    }
}
