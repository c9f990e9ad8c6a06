/*
 * Shows one mailbox's sorting rules as a tree (mailbox node, then a single "inbox" object node,
 * then one node per rule), lets the user edit the selected rule in the Params panel and its
 * actions in EventsList, and writes everything back to two XML files when OK is pressed. OpenRules
 * reads the rules file and, for each rule, OpenEvents pulls its actions from the events file by
 * matching EventID. Every rule node carries its RuleClass in Tag, and every action item carries
 * its RuleEvent in Tag. Edits flow from the controls into that Tag through ApplyChanges, and
 * SaveRules serialises the tree in display order. The fields ruleSelected, canApplyChanges and
 * lockRuleChecked are shared by almost every handler to decide whether a change should reach the
 * data.
 */
using System;
using System.IO;
using System.Web;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Web.UI;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.DragDrop;
using ElvaLia;

namespace PridaTix
{
  /// <summary>
  /// Interaction logic for dlgSorter.xaml
  /// </summary>
  public partial class dlgSorter: Window
  {
    /// <summary>
    /// Builds the tree for the given mailbox, or for App.myMailBoxName when the argument is null or
    /// empty. It then hides or disables controls according to the App lock flags, and finally loads
    /// the saved rules.
    /// </summary>
    public dlgSorter(string mbName)
    {
      InitializeComponent();

      // The window is enlarged before OrgWidth and OrgHeight are captured, so scaling multiplies
      // the enlarged size. For example, a 250 by 640 layout becomes 270 by 670, and at AppScale
      // 150 it becomes 405 by 1005, capped at the desktop size.
      this.Height += 30;
      this.Width += 20;
      OrgWidth = this.Width;
      OrgHeight = this.Height;
      // AppScale is a percentage, so 125 gives 1.25. Assigning the value goes through the
      // ScaleValue setter, which applies the transform and resizes the window; at 100 the setter
      // returns early and nothing changes.
      ScaleValue = App.AppScale / 100d;

      StyleManager.SetTheme(RulesList, App.mainform.telerik);
      StyleManager.SetTheme(EventsList, App.mainform.telerik);
      // get messages for dropping
      EventsList.AddHandler(RadDragAndDropManager.DropQueryEvent, new EventHandler<DragDropQueryEventArgs>(OnEventsListDropQuery), true);
      RadDragAndDropManager.AddDropInfoHandler(EventsList, OnEventsListDrop);
      
      // Field initializers run before this body, so myMailBoxName already holds App.myMailBoxName
      // and is replaced only by a non-empty argument.
      if (!String.IsNullOrEmpty(mbName)) myMailBoxName = mbName;
      Params.Visibility = Visibility.Collapsed;
      // The edit lock is enforced twice: here in the UI, and again in ApplyChanges, SaveRules and
      // the event handlers, which return early under the same flag.
      if (App.LockRulesEdit)
      { // заблокировано редактирование правил
        Params.IsEnabled = false;
        Params.Opacity = 0.65;
        Params.IsHitTestVisible = false;
        btnUp.Visibility = Visibility.Collapsed;
        btnDown.Visibility = Visibility.Collapsed;
        EventsList.IsDragDropEnabled = false;
        btnAddEvent.Visibility = Visibility.Collapsed;
        btnDeleteEvent.Visibility = Visibility.Collapsed;
        btnDeleteAllEvents.Visibility = Visibility.Collapsed;
      }
      if (App.LockRulesDelete)
      { // заблокировано удаление правил
        btnDelete.Visibility = Visibility.Collapsed;
        btnDelAll.Visibility = Visibility.Collapsed;
      }
      if (App.LockRulesNew)
      { // заблокировано создание правил
        btnAdd.Visibility = Visibility.Collapsed;
      }
      // Passing true reads rule entries from disk; btnDelAll_Click passes false to rebuild only
      // the empty mailbox and object nodes.
      OpenRules(true);
    }

    public bool clickBack = false;
    /// <summary>
    /// Set on the first Activated event. Until then ApplyChanges and the checkbox handlers ignore
    /// changes, so the IsChecked values assigned while the constructor builds the tree do not alter
    /// any rule.
    /// </summary>
    private bool isLoaded = false;
    public string myMailBoxName = App.myMailBoxName;
    /// <summary>
    /// Cleared while code fills the form or builds the tree, so the TextChanged and
    /// SelectionChanged handlers do not copy half-filled control values into a rule.
    /// </summary>
    private bool canApplyChanges = true;
    /// <summary>
    /// Both defaults are overwritten in the constructor with the real window size, which serves as
    /// the base for ScaleValue.
    /// </summary>
    private double OrgWidth = 250;
    private double OrgHeight = 640;
    /// <summary>
    /// Root tree node for the mailbox. OpenRules recreates it, and CreateRule and SaveRules fall
    /// back to the first tree node when it is null.
    /// </summary>
    private RadTreeViewItem mbItem = null;
    /// <summary>
    /// Index of the object node that owns the selected rule, taken from that node's Uid; 0 when no
    /// rule is selected.
    /// </summary>
    private int selObject = 0;
    /// <summary>
    /// Tree item whose rule is shown in Params. Its Tag is the RuleClass that ApplyChanges writes
    /// into.
    /// </summary>
    private RadTreeViewItem ruleSelected = null;
    /// <summary>
    /// Re-entry guard for the check-box handlers. Code sets it before changing IsChecked itself,
    /// and mouse or key input on the tree clears it, so that only user toggles update rule.Enabled
    /// and the parent tri-state.
    /// </summary>
    private bool lockRuleChecked = false;

    # region ////////    Формирование окна    ///////

    #region "          Центровка окна и масштабирование         "

    // Scaler
    public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgSorter), new UIPropertyMetadata(1.0,
      new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
    /// <summary>
    /// Routes the static coerce callback to the instance method when the target is a dlgSorter; any
    /// other target gets the value unchanged.
    /// </summary>
    private static object OnCoerceScaleValue(DependencyObject o, object value)
    {
      dlgSorter dipost = o as dlgSorter ;
      if (dipost != null) return dipost.OnCoerceScaleValue((double)value);
      else return value;
    }
    private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
      dlgSorter dipost = o as dlgSorter;
      if (dipost != null) dipost.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
    }
    /// <summary>
    /// NaN becomes 1.0 and anything below 0.1 is clamped, so 0.05 is stored as 0.1.
    /// </summary>
    protected virtual double OnCoerceScaleValue(double value)
    {
      if (double.IsNaN(value)) return 1.0f;
      value = Math.Max(0.1, value);
      return value;
    }
    protected virtual void OnScaleValueChanged(double oldValue, double newValue) {}
    // Public Property
    public double ScaleValue
    {
      get { return (double)GetValue(ScaleValueProperty); }
      set 
      { 
        // A value of exactly 1.0 is not stored at all, so the property, the transform and the
        // window size stay as they are.
        if (value == 1.0f) return;
        SetValue(ScaleValueProperty, value);
        ApplicationScaleTransform.ScaleX = value;
        ApplicationScaleTransform.ScaleY = value;
        //// пересчет размера окна для лучшего вида при маштабировании
        double newWidth = OrgWidth * value;
        double newHeight = OrgHeight * value;
        if (newWidth >= App.deskWidth) newWidth = App.deskWidth;
        if (newHeight >= App.deskHeight) newHeight = App.deskHeight;
        this.Width = newWidth;
        this.Height = newHeight;
      }
    }

    #endregion
    #endregion

    #region "          Обработчики основных событий окна и кнопок         "

    /// <summary>
    /// Escape closes the window without setting DialogResult, so nothing is saved. Exceptions from
    /// the base handler are swallowed.
    /// </summary>
    private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
    {
      try
      {
        base.OnKeyDown(e);
        Key key = e.Key;
        switch (key)
        {
          // завершение работы Escape
          case Key.Escape: Close(); return;
        }
      }
      catch { }
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// A successful save sets DialogResult, which closes the dialog. On failure a warning is shown
    /// and the dialog stays open, so the edits are not lost.
    /// </summary>
    private void btnOk_Click(object sender, RoutedEventArgs e)
    {
      if (SaveRules()) DialogResult = true;
      else App.WarningDialogue("Не удалось сохранить изменения!");
    }

    private void RibbonWindow_Closed(object sender, EventArgs e)
    {
      try
      { System.GC.Collect(); System.GC.WaitForPendingFinalizers(); }
      catch { }
    }

    // Кнопка справки
    private void help_executed(object sender, ExecutedRoutedEventArgs e)
    {
      // The help topic is the type's full name after its first dot, so "PridaTix.dlgSorter" gives
      // "dlgSorter".
      App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
    }
    private void help_Click(object sender, RoutedEventArgs e)
    {
      help_executed(sender, null);
    }

    private void Window_Activated(object sender, EventArgs e)
    {
      // Marks the window as ready for edits on the first activation; later activations change
      // nothing.
      if (!isLoaded) isLoaded = true;
    }

    #endregion

    #region "          Обработчики событий дерева правил         "

    /// <summary>
    /// При выборе и добавлении правил обязательно вызывать!
    /// Обновляет доступность кнопок после выбора элементов дерева и добавления правил
    /// </summary>
    public void UpdateEmptyRules()
    {
      try
      {
        // True when the tree has at least one node; after OpenRules this is always the case
        // because of the mailbox node.
        bool isEmpty = RulesList.Items.Count > 0;
        bool selectedRule = isEmpty && ruleSelected != null;
        int index = -1;
        int length = 0;
        if (selectedRule)
        {
          // Position of the selected rule among its siblings. For example, with three rules and
          // the second one selected, index 1 and length 3 enable both Up and Down; with the first
          // one selected, Up is disabled.
          ItemsControl p = ((ruleSelected as FrameworkElement).Parent as RadTreeViewItem) as ItemsControl;
          index = p.Items.IndexOf(ruleSelected);
          length = p.Items.Count;
        }
        else if (!selectedRule)
        {
          // With no rule tracked, the selection state is reset so later handlers do not act on a
          // stale item.
          ruleSelected = null;
          selObject = 0;
        }
        btnDelete.IsEnabled = selectedRule;
        btnDelAll.IsEnabled = isEmpty;
        btnUp.IsEnabled = selectedRule && index > 0;
        btnDown.IsEnabled = selectedRule && index < length - 1;
        // The parameter panel is visible only while a rule is tracked and the tree reports a
        // selected item; selecting a mailbox or object node therefore hides it.
        Params.Visibility = selectedRule && RulesList.SelectedItem != null ? Visibility.Visible : Visibility.Collapsed;
        // Keeps the action buttons consistent with the rule state just computed.
        UpdateEventSelected();
      }
      catch { }
    }

    // Добавить правило
    private void btnAdd_Click(object sender, RoutedEventArgs e)
    {
      if (App.LockRulesNew) return;

      try
      {
        // CreateRule with openView true selects the new rule and fills Params through
        // rule_Selected, while canApplyChanges stays false so that filling does not write back.
        lockRuleChecked = false;
        canApplyChanges = false;
        CreateRule(true);
        canApplyChanges = true;
      }
      catch { }
    }

    /// <summary>
    /// Appends a tree item for the rule under the object node at index rule.Object. When no rule is
    /// passed, a new enabled rule is created in object 0 with an empty search text and no actions;
    /// the RuleClass argument order is the one used in OpenRules.
    /// </summary>
    public void CreateRule(bool openView, RuleClass rule = null)
    {
      // Setting i.IsChecked below raises Checked or Unchecked; the guard keeps
      // CheckableRadParamChanged from treating that as a user toggle.
      lockRuleChecked = true;
      try
      {
        // Same fallback as in SaveRules: with no mailbox node remembered, the first tree node is
        // selected and used.
        if (mbItem == null && RulesList.Items.Count > 0)
        { // если mbItem не заполнен
          if (RulesList.SelectedItem == null)
          { // если не выделен mbItem
            (RulesList.Items[0] as RadTreeViewItem).IsSelected = true;
            RulesList.SelectedItem = RulesList.Items[0];
          }
          mbItem = RulesList.SelectedItem as RadTreeViewItem; // берем как mbItem
        }
        if (rule == null)
        {
          int searchField = 0;
          rule = new RuleClass(true, "Новое правило", searchField, 0, 0, 0, "", null);
        }
        // A rule whose Object index has no matching object node gets no tree item, and since
        // SaveRules walks the tree, it is not written back. A negative index throws inside the try
        // and is swallowed.
        if (mbItem != null && rule.Object < mbItem.Items.Count)
        {
          RadTreeViewItem o = mbItem.Items[rule.Object] as RadTreeViewItem;
          RadTreeViewItem i = new RadTreeViewItem();
          i.DefaultImageSrc = "/graphics/rules16.png";
          i.IsChecked = rule.Enabled;
          i.Header = rule.Name;
          // All later reads and edits of the rule go through this Tag reference.
          i.Tag = rule;
          i.Selected += new EventHandler<Telerik.Windows.RadRoutedEventArgs>(rule_Selected);
          i.PreviewMouseDown += this.item_PreviewMouseDown;
          i.Checked += new EventHandler<RadRoutedEventArgs>(RadTreeViewItem_Checked);
          i.Unchecked += new EventHandler<RadRoutedEventArgs>(RadTreeViewItem_Unchecked);
          i.KeyDown += this.RulesList_KeyDown;
          o.Items.Add(i);
          // OpenRules passes false so that loading many rules does not select each one in turn.
          if (openView)
          {
            ruleSelected = i; selObject = 0; i.IsSelected = true; RulesList.SelectedItem = i;
            rule_Selected(i, null);
            RulesList.BringItemIntoView(i);
          }
          // Recomputes the object node's tri-state check after the new child is added.
          UpdateObjectCheckState(o);
        }
      }
      catch { }
      // Runs even when the try failed, so the buttons always match the tree.
      UpdateEmptyRules();
    }

    public void item_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      try { (sender as RadTreeViewItem).IsSelected = false; }
      catch { }
    }

    // Удалить правило
    private void btnDelete_Click(object sender, RoutedEventArgs e)
    {
      if (App.LockRulesDelete) return;

      try
      {
        lockRuleChecked = false;
        // With nothing selected, or with a mailbox or object node selected (Tag null), nothing is
        // removed; a null selection throws and is swallowed.
        RadTreeViewItem item = RulesList.SelectedItem as RadTreeViewItem;
        if (item.Tag != null)
        {
          RadTreeViewItem objectItem = (item.Parent as RadTreeViewItem);
          if (objectItem != null)
          {
            RuleClass rule = item.Tag as RuleClass;
            if (App.ConfirmDialogue("Удаление правила сортировки", String.Format("Вы действительно хотите удалить правило\r\n'{0}'?", rule.Name)))
            {
              // The item is removed only from the tree. The files change when OK runs SaveRules,
              // so Cancel or Escape discards the deletion.
              ruleSelected = null; selObject = 0; objectItem.Items.Remove(item);
              UpdateEmptyRules();
              ApplyChanges();
            }
          }
        }
      }
      catch { }
    }

    // Удалить все правила
    private void btnDelAll_Click(object sender, RoutedEventArgs e)
    {
      if (App.LockRulesDelete) return;

      try
      {
        lockRuleChecked = false;
        // An empty tree only refreshes the buttons, without asking for confirmation.
        if ((long)RulesList.Items.Count == 0)
        {
          UpdateEmptyRules(); return;
        }
        if (App.ConfirmDialogue("Удаление правил сортировки", "Вы действительно хотите удалить все правила сортировки?"))
        {
          ruleSelected = null; selObject = 0;
          // Rebuilds the mailbox and object nodes without reading rule entries, which leaves an
          // empty tree; the files are rewritten only if OK is pressed.
          OpenRules(false);
          ApplyChanges();
          UpdateEmptyRules();
        }
      }
      catch { }
    }

    // чтение XML без обработки внешних сущностей
    private static XDocument LoadXml(string filename)
    {
      // DTDs are ignored and no resolver is set, so external entities in the file are not fetched.
      XmlReaderSettings settings = new XmlReaderSettings();
      settings.DtdProcessing = DtdProcessing.Ignore;
      settings.XmlResolver = null;
      using (XmlReader reader = XmlReader.Create(filename, settings))
        return XDocument.Load(reader);
    }

    // загрузка и отображение правил из файла
    public bool OpenRules(bool LoadSaved = true)
    {
      // Reads rule entries only when LoadSaved is true and the file could be parsed; a missing or
      // unreadable file leaves doc null. It returns true when at least one rule element was
      // processed without an exception.
      int ruleCount = 0;
      canApplyChanges = false;
      try
      {
        string mbName = myMailBoxName;
        ruleSelected = null; selObject = 0;
        RulesList.Items.Clear();
        XDocument doc = null;
        string filename = App.MailRulesFile(mbName);
        // A parse failure is treated the same as a missing file.
        try { if (App.SafeFileExists(filename)) doc = LoadXml(filename); }
        catch { doc = null; }
        mbItem = new RadTreeViewItem();
        mbItem.Focusable = false;
        mbItem.Header = "Почта «" + mbName + "»";
        mbItem.HeaderStringFormat = "Почта «" + mbName + "»";
        if (RulesList.Items.Count >= 1) mbItem.Margin = new Thickness(0, 15, 0, 0);
        // Uid keeps the mailbox name and DisplayMemberPath keeps the mailbox folder path.
        mbItem.Uid = mbName; mbItem.DisplayMemberPath = App.MailFolderPath + mbName + "\\"; mbItem.FontWeight = FontWeights.Normal; mbItem.IsEnabled = true;
        // The mailbox check mirrors App.isEnabledMailRules; SaveRules writes it back from
        // CheckState through setEnabledMailRules.
        mbItem.IsExpanded = true; mbItem.Selected += new EventHandler<Telerik.Windows.RadRoutedEventArgs>(item_Selected); mbItem.IsChecked = App.isEnabledMailRules(mbName);
        mbItem.KeyDown += this.RulesList_KeyDown;
        mbItem.DefaultImageSrc = "/graphics/online16.png";
        RulesList.Items.Add(mbItem);
        // перебор типов писем
        for (int h = 0; h <= 0; h++)
        {
          string objName = "Входящие письма";
          string objCommand = "inbox";
          string objIcon = "pack://application:,,,/Images/PridaTix/folder.png";
          if (h == 0)
          { objName = "Входящие письма"; objCommand = "inbox"; objIcon = "pack://application:,,,/Images/PridaTix/4Inbox.png"; }
          RadTreeViewItem objectItem = new RadTreeViewItem();
          objectItem.Header = objName;
          objectItem.HeaderStringFormat = objCommand;
          objectItem.Uid = h.ToString();
          // With no rules file the object node starts checked; otherwise its state comes from its
          // rules through UpdateObjectCheckState.
          if (doc == null) objectItem.CheckState = ToggleState.On;
          objectItem.DefaultImageSrc = objIcon;
          objectItem.FontWeight = FontWeights.Normal;
          objectItem.IsExpanded = true;
          objectItem.Focusable = false;
          objectItem.Selected += new EventHandler<Telerik.Windows.RadRoutedEventArgs>(item_Selected);
          objectItem.Checked += new EventHandler<RadRoutedEventArgs>(objectItem_Checked);
          objectItem.Unchecked += new EventHandler<RadRoutedEventArgs>(objectItem_Unchecked);
          objectItem.KeyDown += this.RulesList_KeyDown;
          mbItem.Items.Add(objectItem);
        }
        // Each child element is read in its own try, so a missing or bad element keeps the local
        // default instead of dropping the whole rule. A missing EventID keeps -1, for which
        // OpenEvents returns an empty list without opening the events file.
        if (LoadSaved && doc != null)
          foreach (XElement rule in from c in doc.Elements("rules").Elements("rule") select c)
          try
          {
            bool enabled = true;
            string name = "";
            int objIndex = 0;
            int searchKind = 0;
            int condition = 0;
            int searchField = 0;
            string searchText = "";
            int eventsID = -1;
            try { if (rule.Element("Name") != null) name = rule.Element("Name").Value; }
            catch { }
            try { if (rule.Element("Enabled") != null) enabled = rule.Element("Enabled").Value.ToLower() == "true"; }
            catch { }
            try { if (rule.Element("Object") != null) objIndex = App.StrToInt(rule.Element("Object").Value); }
            catch { }
            try { if (rule.Element("SearchKind") != null) searchKind = App.StrToInt(rule.Element("SearchKind").Value, 1); }
            catch { }
            try { if (rule.Element("Condition") != null) condition = App.StrToInt(rule.Element("Condition").Value); }
            catch { }
            try { if (rule.Element("SearchField") != null) searchField = App.StrToInt(rule.Element("SearchField").Value); }
            catch { }
            try { if (rule.Element("SearchText") != null) searchText = rule.Element("SearchText").Value; }
            catch { }
            try { if (rule.Element("EventID") != null) eventsID = App.StrToInt(rule.Element("EventID").Value, 0); }
            catch { }
            // загружаем список действий
            List<RuleEvent> events = OpenEvents(eventsID, mbName);
            // Argument order: enabled, name, object index, condition, search field, search kind,
            // search text, actions.
            CreateRule(false, new RuleClass(enabled, name, objIndex, condition, searchField, searchKind, searchText, events));

            // The count rises even if CreateRule placed no tree item, because CreateRule swallows
            // its own errors.
            ruleCount++;
          }
          catch { }
      }
      catch (Exception ex)
      {
        // Errors outside the per-rule try are reported only in debug mode.
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №139:   " + ex.Message);
      }
      UpdateEmptyRules();
      // Edits are accepted again only after the whole tree is built.
      canApplyChanges = true;
      return ruleCount > 0;
    }

    /// <summary>
    /// Returns the actions whose ID equals EventID, in file order. It re-reads the whole events
    /// file on every call, so ten rules mean ten reads. An event without an ID throws inside the
    /// inner try and is skipped, and an event whose Event value leaves evIndex below 0 is dropped.
    /// </summary>
    public List<RuleEvent> OpenEvents(int EventID, string mbName)
    {
      List<RuleEvent> events = new List<RuleEvent>();
      try
      {
        if (EventID >= 0)
        {
          string filename = App.MailEventsFile(mbName);
          if (App.SafeFileExists(filename))
          {
            var doc = LoadXml(filename);
            foreach (XElement @event in from c in doc.Elements("events").Elements("event") select c)
            try
            {
              if (App.StrToInt(@event.Element("ID").Value, -1) == EventID)
              {
                bool enabled = true;
                int evIndex = -1;
                string value = "";
                try { if (@event.Element("Enabled") != null) enabled = @event.Element("Enabled").Value.ToLower() == "true"; }
                catch { }
                try { if (@event.Element("Event") != null) evIndex = App.StrToInt(@event.Element("Event").Value); }
                catch { }
                try { if (@event.Element("Value") != null) value = @event.Element("Value").Value; }
                catch { }
                if (evIndex >= 0)
                  events.Add(new RuleEvent(enabled, evIndex, value));
              }
            }
            catch { }
          }
        }
      }
      catch { }
      return events;
    }

    // сохранение всех правил в файл
    private bool SaveRules()
    {
      if (App.LockRulesEdit) return true;

      ApplyChanges();
      try
      {
        if (mbItem == null && RulesList.Items.Count > 0)
        { // если mbItem не заполнен
          if (RulesList.SelectedItem == null)
          { // если не выделен mbItem
            (RulesList.Items[0] as RadTreeViewItem).IsSelected = true;
            RulesList.SelectedItem = RulesList.Items[0];
          }
          mbItem = RulesList.SelectedItem as RadTreeViewItem; // берем как mbItem
        }
        // With no mailbox node there is nothing to save, and this counts as success.
        if (mbItem == null) return true;
        App.setEnabledMailRules(myMailBoxName, mbItem.CheckState == ToggleState.On);

        string filename = App.MailRulesFile(myMailBoxName);
        string filename2 = App.MailEventsFile(myMailBoxName);
        // Both files are removed first; if no rule is found, no document is created and the files
        // stay absent, so the next OpenRules starts with a checked object node.
        App.WaitForDeleteFile(filename); App.WaitForDeleteFile(filename2);
        if (!App.SafeFileExists(filename) && !App.SafeFileExists(filename2))
        {
          XDocument doc = null;
          XDocument doc2 = null;
          // Actions are linked to rules by a number assigned in tree order, starting at 1. For
          // example, with three rules where the second has two actions, the rules get EventIDs 1,
          // 2 and 3, and both actions are written with ID 2.
          int eventsID = 0;
          foreach (RadTreeViewItem objectItem in mbItem.Items)
          {
            // The object node's Uid becomes the rule's Object value in the file.
            int objIndex = App.StrToInt(objectItem.Uid);
            foreach (RadTreeViewItem item in objectItem.Items)
              if (item.Tag != null)
              {
                try
                {
                  RuleClass rule = item.Tag as RuleClass;
                  if (rule != null)
                  {
                    eventsID++;
                    // Enabled is taken from the tree item's CheckState, not from rule.Enabled, so
                    // an object-level toggle that bypassed the rule handlers is still saved.
                    var root = new XElement("rule",
                      new XElement("Name", rule.Name),
                      new XElement("Enabled", item.CheckState == ToggleState.On),
                      new XElement("Object", objIndex.ToString()),
                      new XElement("SearchKind", rule.SearchKind.ToString()),
                      new XElement("Condition", rule.Condition.ToString()),
                      new XElement("SearchField", rule.SearchField.ToString()),
                      new XElement("SearchText", App.UnprintableRemove(rule.SearchText)),
                      new XElement("EventID", eventsID.ToString()));
                    if (doc == null) doc = new XDocument(new XElement("rules", root));
                    else (doc.Element("rules")).Add(root);

                    foreach (RuleEvent @event in rule.Events)
                    {
                      var root2 = new XElement("event",
                        new XElement("ID", eventsID.ToString()),
                        new XElement("Enabled", @event.Enabled),
                        new XElement("Event", @event.Event.ToString()),
                        new XElement("Value", App.UnprintableRemove(@event.Value)));
                      if (doc2 == null) doc2 = new XDocument(new XElement("events", root2));
                      else (doc2.Element("events")).Add(root2);
                    }
                  }
                }
                catch { return false; }
              }
          }
          if (doc != null) doc.Save(filename);
          if (doc2 != null) doc2.Save(filename2);
        }
      }
      catch (Exception ex)
      {
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1323:   " + ex.Message);
        return false;
      }
      return true;
    }

    #endregion

    #region "          Параметры правил         "

    /// <summary>
    /// Copies the selected rule into the form with canApplyChanges false, so the control change
    /// handlers do not write partial values back. A mailbox or object node (Tag null) or a failed
    /// cast falls through to hiding Params.
    /// </summary>
    public void rule_Selected(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
      try
      {
        ruleSelected = sender as RadTreeViewItem;
        if (ruleSelected.Tag != null)
        {
          RadTreeViewItem objectItem = (ruleSelected.Parent as RadTreeViewItem);
          selObject = App.StrToInt(objectItem.Uid);
          RuleClass rule = (ruleSelected.Tag as RuleClass);
          canApplyChanges = false;
          fName.Text = rule.Name;
          // An out-of-range field falls back to the first entry; for example, SearchField 7 with
          // five combo items selects index 0.
          if (rule.SearchField >= 0 && rule.SearchField < fSearchField.Items.Count) fSearchField.SelectedIndex = rule.SearchField;
          else fSearchField.SelectedIndex = 0;
          // Every kind other than FullMatch is shown as partial match, and every condition other
          // than NotExist is shown as exists.
          if (rule.SearchKind == (int)TextSearchKind.FullMatch) fSearchKind1_2.IsChecked = true;
          else fSearchKind1_1.IsChecked = true;
          if (rule.Condition == (int)TextCondition.NotExist) fSearchKind2_2.IsChecked = true;
          else fSearchKind2_1.IsChecked = true;
          fSearchText.Text = rule.SearchText;
          // Rebuilds EventsList from this rule's actions before the panel becomes visible.
          ShowEvents(rule);
          Params.Visibility = Visibility.Visible;
          canApplyChanges = true;
          UpdateEmptyRules();
          return;
        }
      }
      catch { }
      Params.Visibility = Visibility.Collapsed;
      canApplyChanges = true;
      ruleSelected = null;
      UpdateEmptyRules();
    }

    /// <summary>
    /// Обновляет параметры после редактирования
    /// </summary>
    private bool ApplyChanges()
    {
      // Runs before the early return so the action buttons refresh even when nothing is applied.
      UpdateEventSelected();
      if (!isLoaded || Params.Visibility == Visibility.Collapsed || !canApplyChanges || App.LockRulesEdit) return false;
      try
      {
        if (ruleSelected != null && ruleSelected.Tag != null)
        {
          RadTreeViewItem objectItem = (ruleSelected.Parent as RadTreeViewItem);
          selObject = App.StrToInt(objectItem.Uid);
          RuleClass rule = (ruleSelected.Tag as RuleClass);
          rule.Name = fName.Text;
          ruleSelected.Header = rule.Name;
          rule.SearchField = fSearchField.SelectedIndex;
          // The object index is re-read from the parent node, so the rule always records the node
          // it sits under.
          rule.Object = selObject;
          if (fSearchKind1_2.IsChecked == true) rule.SearchKind = (int)TextSearchKind.FullMatch;
          else rule.SearchKind = (int)TextSearchKind.PartialMatch;
          if (fSearchKind2_2.IsChecked == true) rule.Condition = (int)TextCondition.NotExist;
          else rule.Condition = (int)TextCondition.Exist;
          rule.SearchText = fSearchText.Text;
          // The list is rebuilt from the item Tags, so its order follows EventsList and not the
          // previous rule.Events order.
          rule.Events = new List<RuleEvent>();
          foreach (RadTreeViewItem item in EventsList.Items)
            rule.Events.Add(item.Tag as RuleEvent);
          ruleSelected.Tag = rule;
          return true;
        }
      }
      catch (Exception ex)
      {
        if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №1324:   " + ex.Message);
      }
      return false;
    }

    // Перемещение наверх
    private void btnUp_Click(object sender, RoutedEventArgs e)
    {
      if (App.LockRulesEdit) return;

      // The item is removed and re-inserted; the guard is held during the move so that check
      // events raised meanwhile leave the rules untouched.
      lockRuleChecked = true;
      try
      {
        if (ruleSelected != null)
        {
          RadTreeViewItem objectItem = (ruleSelected.Parent as RadTreeViewItem);
          int index = objectItem.Items.IndexOf(ruleSelected);
          if (index > 0)
          {
            objectItem.Items.Remove(ruleSelected);
            // For example, a rule at index 2 moves to index 1; the first rule never moves because
            // index 0 fails the test above.
            objectItem.Items.Insert(index - 1, ruleSelected);
            ruleSelected.IsSelected = true; RulesList.SelectedItem = ruleSelected;
            rule_Selected(ruleSelected, null);
            RulesList.BringItemIntoView(ruleSelected); UpdateEmptyRules();
          }
        }
      }
      catch { }
      lockRuleChecked = false;
    }

    // Перемещение вниз
    private void btnDown_Click(object sender, RoutedEventArgs e)
    {
      if (App.LockRulesEdit) return;

      lockRuleChecked = true;
      try
      {
        if (ruleSelected != null)
        {
          RadTreeViewItem objectItem = (ruleSelected.Parent as RadTreeViewItem);
          int index = objectItem.Items.IndexOf(ruleSelected);
          // The last rule stays in place; otherwise, for example, index 1 of 3 moves to index 2.
          if (index < objectItem.Items.Count - 1)
          {
            objectItem.Items.Remove(ruleSelected);
            objectItem.Items.Insert(index + 1, ruleSelected);
            ruleSelected.IsSelected = true; RulesList.SelectedItem = ruleSelected;
            rule_Selected(ruleSelected, null);
            RulesList.BringItemIntoView(ruleSelected); UpdateEmptyRules();
          }
        }
      }
      catch { }
      lockRuleChecked = false;
    }

    // изменение типа выбранного поля поиска
    private void fSearchField_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      ApplyChanges();
    }

    // ручной ввод текста раздела поиска
    private void fSearchField_TextInput(object sender, TextCompositionEventArgs e)
    {
      ApplyChanges();
    }

    // ручной ввод текста в поля
    private void TextParamChanged(object sender, TextChangedEventArgs e)
    {
      ApplyChanges();
    }

    // выбор значения радиокнопочки
    private void CheckableParamChanged(object sender, RoutedEventArgs e)
    {
      ApplyChanges();
    }

    // выбор или снятие выбора правила
    private void RadTreeViewItem_Checked(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
      CheckableRadParamChanged(sender, true);
    }
    private void RadTreeViewItem_Unchecked(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
      CheckableRadParamChanged(sender, false);
    }

    /// <summary>
    /// Acts only on user toggles: the window must be activated, editing unlocked and the guard
    /// clear. It then sets the guard so that the IsChecked and parent CheckState changes made here
    /// do not re-enter; the next mouse or key input on the tree clears it.
    /// </summary>
    private void CheckableRadParamChanged(object sender, bool isChecked)
    {
      try
      {
        if (isLoaded && !App.LockRulesEdit && sender != null && !lockRuleChecked)
        {
          lockRuleChecked = true;
          RadTreeViewItem rItem = sender as RadTreeViewItem;
          if (rItem != null && rItem.Tag != null)
          {
            RuleClass rule = (rItem.Tag as RuleClass);
            rule.Enabled = isChecked;
            rItem.Tag = rule;
            rItem.IsChecked = isChecked;
            RadTreeViewItem objectItem = (rItem.Parent as RadTreeViewItem);
            UpdateObjectCheckState(objectItem);
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Derives the object node's check from its rules. For example, 2 of 3 checked gives
    /// Indeterminate, and 0 checked gives Off, which includes an object node with no rules.
    /// </summary>
    private void UpdateObjectCheckState(RadTreeViewItem objectItem)
    {
      if (objectItem != null)
      {
        try
        {
          int trueCount = 0;
          foreach (RadTreeViewItem item in objectItem.Items) if (item.CheckState == ToggleState.On) trueCount++;
          if (trueCount == 0) objectItem.CheckState = ToggleState.Off;
          else if (trueCount == objectItem.Items.Count) objectItem.CheckState = ToggleState.On;
          else objectItem.CheckState = ToggleState.Indeterminate;
        }
        catch { }
      }
    }

    private void objectItem_Checked(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
      ObjectEnabledChanged(sender, true);
    }
    private void objectItem_Unchecked(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
      ObjectEnabledChanged(sender, false);
    }

    /// <summary>
    /// Checking or unchecking the object node sets IsChecked on every rule item. The guard set
    /// before each assignment blocks CheckableRadParamChanged, so rule.Enabled is not updated, but
    /// SaveRules reads CheckState and saves the new state anyway.
    /// </summary>
    private void ObjectEnabledChanged(object sender, bool isChecked)
    {
      if (isLoaded && !App.LockRulesEdit && sender != null && !lockRuleChecked)
      {
        try
        {
          RadTreeViewItem objectItem = sender as RadTreeViewItem;
          if (objectItem != null)
          {
            foreach (RadTreeViewItem item in objectItem.Items)
            {
              lockRuleChecked = true;
              item.IsChecked = isChecked;
            }
          }
        }
        catch { }
      }
    }

    /// <summary>
    /// Mailbox and object nodes are expanded but never stay selected; the tracked rule is then
    /// re-selected, so Params keeps showing it.
    /// </summary>
    public void item_Selected(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
      (sender as RadTreeViewItem).IsExpanded = true;
      (sender as RadTreeViewItem).IsSelected = false;
      RulesList_Selected(sender, e);
    }
    /// <summary>
    /// Restores the selection to the tracked rule, expands the whole tree and clears the check
    /// guard.
    /// </summary>
    private void RulesList_Selected(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
      if (ruleSelected != null)
      {
        ruleSelected.IsSelected = true;
        RulesList.SelectedItem = ruleSelected;
      }
      RulesList.ExpandAll();
      lockRuleChecked = false;
    }

    private void RulesList_MouseMove(object sender, MouseEventArgs e)
    {
      // Any mouse or key input on the tree marks the next check toggle as user-driven.
      lockRuleChecked = false;
    }

    private void RulesList_MouseDown(object sender, MouseButtonEventArgs e)
    {
      lockRuleChecked = false;
    }

    private void RulesList_KeyDown(object sender, KeyEventArgs e)
    {
      lockRuleChecked = false;
    }

    #endregion

    #region "          Параметры событий         "

    // Добавление действия
    private void btnAddEvent_Click(object sender, RoutedEventArgs e)
    {
      CreateEvent();
    }

    /// <summary>
    /// Opens the action dialog modally, passing an existing action to edit it or null to add one.
    /// On OK it replaces the action at its current position or appends the new one, redisplays the
    /// list, selects the result and pushes it into the rule through ApplyChanges.
    /// </summary>
    private void CreateEvent(RuleEvent @event = null)
    {
      if (ruleSelected != null)
      {
        RuleClass rule = (ruleSelected.Tag as RuleClass);
        if (rule != null)
        {
          dlgEvent ev = new dlgEvent(myMailBoxName, @event);
          // canTopInfo is cleared only while the modal dialog is open and restored right after it
          // closes.
          App.canTopInfo = false;
          App.PlaySound("dialogue");
          bool? result = ev.ShowDialog();
          App.canTopInfo = true;
          if (result == true && ev.EditEvent != null)
          {
            // Editing keeps the position: replacing the action at index 1 of three leaves it at
            // index 1.
            if (@event != null && rule.Events != null && rule.Events.IndexOf(@event) >= 0) rule.Events[rule.Events.IndexOf(@event)] = ev.EditEvent;
            else
            {
              if (rule.Events == null) rule.Events = new List<RuleEvent>();
              rule.Events.Add(ev.EditEvent);
            }
            ruleSelected.Tag = rule;
            ShowEvents(rule);
            // Finds the item whose Tag is the dialog's EditEvent, so the edited or added action is
            // shown selected.
            foreach (RadTreeViewItem item in EventsList.Items)
              if ((item.Tag as RuleEvent) == ev.EditEvent)
              {
                item.IsSelected = true;
                EventsList.SelectedItem = item;
                EventsList.BringItemIntoView(item);
                break;
              }
            ApplyChanges();
          }
        }
      }
    }

    /// <summary>
    /// Rebuilds EventsList from the given rule, or from the selected rule when none is passed. An
    /// action whose description comes back empty gets no item.
    /// </summary>
    private void ShowEvents(RuleClass rule = null)
    {
      try
      {
        EventsList.Items.Clear();
        if (rule == null && ruleSelected != null) rule = ruleSelected.Tag as RuleClass;
        if (rule != null && rule.Events != null && rule.Events.Count > 0)
        {
          foreach (RuleEvent @event in rule.Events)
          {
            string str = dlgEvent.EventToString(@event, myMailBoxName, true);
            if (!String.IsNullOrEmpty(str))
            {
              RadTreeViewItem item = new RadTreeViewItem();
              item.IsChecked = @event.Enabled;
              item.Header = str;
              item.Tag = @event;
              item.Selected += new EventHandler<Telerik.Windows.RadRoutedEventArgs>(event_Selected);
              item.PreviewMouseDown += this.item_PreviewMouseDown;
              item.Checked += new EventHandler<RadRoutedEventArgs>(EventChecked);
              item.Unchecked += new EventHandler<RadRoutedEventArgs>(EventUnchecked);
              item.KeyDown += this.event_KeyDown;
              item.MouseDoubleClick += this.EventOpen;
              EventsList.Items.Add(item);
            }
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// A double-click on an action item opens it for editing in the action dialog.
    /// </summary>
    private void EventOpen(object sender, MouseButtonEventArgs e)
    {
      if (App.LockRulesEdit) return;

      try
      {
        if (sender != null)
        {
          RuleEvent @event = ((sender as RadTreeViewItem).Tag as RuleEvent);
          CreateEvent(@event);
        }
      }
      catch { }
    }

    /// <summary>
    /// Enter edits and Delete removes the action under the focused item; other keys are ignored.
    /// </summary>
    void event_KeyDown(object sender, KeyEventArgs e)
    {
      if (App.LockRulesEdit) return;

      try
      {
        if (sender != null)
        {
          RuleEvent @event = ((sender as RadTreeViewItem).Tag as RuleEvent);
          switch (e.Key)
          {
            // Enter - редактировать действие
            case Key.Enter: CreateEvent(@event); break;
            // Delete - удалить действие
            case Key.Delete: DeleteEvent(@event); break;
          }
        }
      }
      catch { }
    }

    /// <summary>
    /// Removes the action only if it belongs to the selected rule and the user confirms with its
    /// description shown. The list is then redisplayed and copied back into the rule.
    /// </summary>
    private void DeleteEvent(RuleEvent @event)
    {
      if (App.LockRulesEdit) return;

      try
      {
        if (ruleSelected != null && @event != null)
        {
          RuleClass rule = (ruleSelected.Tag as RuleClass);
          if(rule.Events.IndexOf(@event) >= 0)
          {
            string str = dlgEvent.EventToString(@event, myMailBoxName, false);
            if (!String.IsNullOrEmpty(str) &&
              App.ConfirmDialogue("Удаление действия", String.Format("Вы действительно хотите удалить действие\r\n'{0}'?", str)))
            {
              rule.Events.Remove(@event);
              ShowEvents();
              ApplyChanges();
              UpdateEmptyRules();
            }
          }
        }
      }
      catch { }
    }

    // Удалить действие
    private void btnDeleteEvent_Click(object sender, RoutedEventArgs e)
    {
      if (App.LockRulesEdit) return;

      // True only when a rule is tracked and an action item is selected, so the cast below has an
      // item to read.
      if (UpdateEventSelected())
      {
        RuleEvent @event = (EventsList.SelectedItem as RadTreeViewItem).Tag as RuleEvent;
        DeleteEvent(@event);
      }
    }

    // Удалить все действия
    private void btnDeleteAllEvents_Click(object sender, RoutedEventArgs e)
    {
      if (App.LockRulesEdit) return;

      try
      {
        if (ruleSelected != null && EventsList.Items.Count > 0 &&
          App.ConfirmDialogue("Удаление действий", "Вы действительно хотите удалить все действия?"))
        {
          // The order matters: ApplyChanges must copy the empty list into rule.Events before
          // ShowEvents redraws it; calling ShowEvents first would refill the list from the
          // unchanged actions.
          EventsList.Items.Clear();
          ApplyChanges();
          ShowEvents();
          UpdateEmptyRules();
        }
      }
      catch { }
    }

    public void event_Selected(object sender, Telerik.Windows.RadRoutedEventArgs e)
    {
      UpdateEventSelected();
    }
    /// <summary>
    /// Enables Delete only while an action is selected and Delete all only while the selected rule
    /// has actions; it returns the first of these states.
    /// </summary>
    public bool UpdateEventSelected()
    {
      try
      {
        bool notEmpty = ruleSelected != null && EventsList.Items.Count > 0;
        bool selectedEvent = notEmpty && EventsList.SelectedItem != null;
        btnDeleteEvent.IsEnabled = selectedEvent;
        btnDeleteAllEvents.IsEnabled = notEmpty;
        return selectedEvent;
      }
      catch { }
      return false;
    }

    // выбор или снятие выбора действия
    private void EventChecked(object sender, RadRoutedEventArgs e) { EventCheckedChanged(sender, true); }
    private void EventUnchecked(object sender, RadRoutedEventArgs e) { EventCheckedChanged(sender, false); }
    /// <summary>
    /// The item's Tag is the same RuleEvent instance held in rule.Events, so setting Enabled here
    /// changes the rule directly before ApplyChanges rebuilds the list.
    /// </summary>
    private void EventCheckedChanged(object sender, bool isChecked)
    {
      try
      {
        if (ruleSelected != null)
        {
          FrameworkElement rItem = sender as RadTreeViewItem;
          RuleEvent @event = rItem.Tag as RuleEvent;
          @event.Enabled = isChecked;
          rItem.Tag = @event;
          ApplyChanges();
        }
      }
      catch { }
    }

    //Списки перетаскивания
    //Список суб. свойств для перетаскивания. Проверка наличия запрета на любое перемещение.
    void OnEventsListDropQuery(object sender, DragDropQueryEventArgs e)
    {
      try
      {
        RadTreeViewItem oRadTreeViewItem = e.Options.Destination as RadTreeViewItem;
        if (App.LockRulesEdit || e.Options.Destination is RadTreeView || oRadTreeViewItem.DropPosition == DropPosition.Inside)
        {
          e.QueryResult = false;
        }
      }
      catch { }
    }
    /// <summary>
    /// After a completed drop, ApplyChanges copies the new item order into the selected rule's
    /// action list.
    /// </summary>
    void OnEventsListDrop(object sender, DragDropEventArgs e)
    {
      try
      {
        if (e.Options.Status == DragStatus.DropComplete)
          ApplyChanges();
      }
      catch { }
    }

    #endregion

  }
}
