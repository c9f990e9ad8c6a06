/*
 * Runs the dialog that lists one mailbox's mail rules as rows, where each rule can be switched on
 * or off, renamed, reordered, added or deleted, and writes the result back to that mailbox's rules
 * XML file. OpenRules builds one row per rule element through AddNewRule. The rows then stay in
 * memory as the only working copy of the list, until ApplyChanges rewrites the file in row order.
 * ApplyChanges runs on OK or Enter, and again before a rule is added or edited through the edit
 * button. Each row keeps the rule's saved name in its name TextBox's Tag and the edited name in
 * its Text, so saving can find the matching XML element. The App lock flags decide which controls
 * are built and which handlers are attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace PridaTix
{
    public partial class dlgRules : Window
    {
        /// <summary>
        /// Scale factor for the whole dialog, default 1.0. The change and coerce callbacks below
        /// pass the value on to the instance methods.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double),
        typeof(dlgRules),
            new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        /// <summary>
        /// Mailbox whose rules and events files this dialog reads and writes, copied from App when
        /// the dialog is created. Every path in OpenRules, ApplyChanges and the rule dialogues is
        /// built from it.
        /// </summary>
        public bool clickBack;

        // Mail account for these rules
        public string myMailBoxName = App.myMailBoxName;

        public string RuleName = "";

        /// <summary>
        /// Unscaled window size that ScaleValue multiplies. The constructor overwrites these values
        /// with the window's real size.
        /// </summary>
        private double OrgWidth = 250.0;
        private double OrgHeight = 640.0;

        /// <summary>
        /// Enlarges the XAML size by 10 wide and 30 high, records that as the unscaled size, then
        /// applies App.AppScale as a percentage. For example, AppScale 125 gives a scale of 1.25,
        /// so a width of 250+10 becomes 325. After that, the lock flags disable or hide the
        /// controls the user may not use.
        /// </summary>
        public dlgRules()
        {
            InitializeComponent();
            Height += 30f;
            Width += 10f;
            OrgWidth = Width;
            OrgHeight = Height;
            // This must come after OrgWidth and OrgHeight are set, because the ScaleValue setter
            // sizes the window from them.
            ScaleValue = (double)App.AppScale / 100.0;

            // The global switch is disabled and also stops taking mouse input, so it can't be
            // toggled at all.
            if (App.LockRulesEdit) {
                isEnabledRules.IsEnabled = false;
                isEnabledRules.IsHitTestVisible = false;
            }
            if (App.LockRulesDelete) {
                btnDelAll.Visibility = System.Windows.Visibility.Hidden;
            }
            if (App.LockRulesNew) {
                EmptyRules.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Static coerce callback for ScaleValue. It hands the value to the instance override when
        /// the object is a dlgRules and otherwise returns the value unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            dlgRules window = o as dlgRules;
            if (window != null)
                return window.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            dlgRules window = o as dlgRules;
            if (window != null)
                window.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// Keeps the scale usable: NaN becomes 1.0 and anything below 0.1 (zero or negative
        /// included) is raised to 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                // A scale of exactly 1 returns before SetValue, so it never touches the transform
                // or the window size.
                if (value == 1) {
                    return;
                }
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                // The scaled size is capped at the desktop size. For example, an OrgHeight of 670
                // at scale 2.0 gives 1340, which becomes App.deskHeight if the desktop is shorter.
                double dialogWidth = OrgWidth * value;
                double dialogHeight = OrgHeight * value;

                if (dialogWidth >= App.deskWidth) { dialogWidth = App.deskWidth; }
                if (dialogHeight >= App.deskHeight) { dialogHeight = App.deskHeight; }

                Width = dialogWidth;
                Height = dialogHeight;
            }
        }

        /// <summary>
        /// Enter saves and closes the same way as OK, and Escape closes without saving. Any
        /// exception raised here, including one from NextStep, is swallowed.
        /// </summary>
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try {
                base.OnKeyDown(e);
                switch (e.Key) {

                case Key.Return:
                    NextStep(); // Enter = OK
                    break;

                case Key.Escape:
                    Close();
                    break;
                }
            } catch {}
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            Close(); // Закрыть
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            NextStep();
        }

        /// <summary>
        /// The clicked button sits inside a small Grid container, which sits inside the rule's row
        /// Grid. The method climbs those two parents to find the row, then moves the row one place
        /// up in the Rules panel. The first row stays where it is.
        /// </summary>
        private void MoveUpRule(object sender, RoutedEventArgs e)
        {
            try {

                if (sender == null) {
                    return;
                }
                Button btn = (Button)sender;

                if (btn.Parent == null) {
                    return;
                }
                Grid btnContent = (Grid)btn.Parent;

                if (btnContent.Parent == null) {
                    return;
                }
                Grid Rule = (Grid)btnContent.Parent;
                if (Rule.Children.Count == 0) {
                    return;
                }

                int index = -1;
                // It returns right after the remove and insert, so the foreach never continues
                // over a collection it has just changed.
                foreach (UIElement item in Rules.Children) {
                    index++;
                    if ((Grid)item == Rule) {
                        if (index > 0) {
                            Grid childToMove = Rule;
                            Rules.Children.RemoveAt(index);
                            Rules.Children.Insert(index - 1, childToMove);
                        }
                        return;
                    }
                }

            } catch (Exception ex) {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №502:   " + ex.Message); }
            }
        }

        /// <summary>
        /// Same parent walk as MoveUpRule, but the row moves one place down, and the last row stays
        /// put. The new order only reaches the file when ApplyChanges next runs.
        /// </summary>
        private void MoveDownRule(object sender, RoutedEventArgs e)
        {
            try {

                if (sender == null) {
                    return;
                }
                Button btn = (Button)sender;

                if (btn.Parent == null) {
                    return;
                }
                Grid btnContent = (Grid)btn.Parent;

                if (btnContent.Parent == null) {
                    return;
                }
                Grid Rule = (Grid)btnContent.Parent;
                if (Rule.Children.Count == 0) {
                    return;
                }

                int index = -1;
                foreach (UIElement item in Rules.Children) {
                    index++;
                    if ((Grid)item == Rule) {
                        if (index + 1 < Rules.Children.Count) {
                            Grid childToMove = Rule;
                            Rules.Children.RemoveAt(index);
                            Rules.Children.Insert(index + 1, childToMove);
                        }
                        return;
                    }
                }

            } catch (Exception ex) {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №503:   " + ex.Message); }
            }
        }

        private void RuleEnableChanged(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Keeps the hint for an empty list and the delete-all button mutually exclusive: with zero
        /// rows the hint shows and delete-all is hidden, otherwise the other way round. Every path
        /// that adds or removes rows calls this.
        /// </summary>
        public void UpdateEmptyRules()
        {
            if (Rules.Children.Count == 0) {
                btnDelAll.Visibility = System.Windows.Visibility.Hidden;
                EmptyRules.Visibility = System.Windows.Visibility.Visible;
            } else {
                EmptyRules.Visibility = System.Windows.Visibility.Hidden;
                btnDelAll.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Appends one row for each rule element in the mailbox's rules file, in file order. It
        /// returns true when at least one element had readable Name and Enabled values; an element
        /// with an empty name still counts even though AddNewRule adds no row for it.
        /// </summary>
        public bool OpenRules()
        {
            int count = 0;
            try {

                string Path = App.MailRulesFile(myMailBoxName);
                if (!File.Exists(Path)) {
                    // If the file is missing, the method returns here without setting the global
                    // switch or calling UpdateEmptyRules.
                    return false;
                }
                XDocument xd = XDocument.Load(Path);
                foreach (XElement element in xd.Elements("rules").Elements("rule").Select(c => c)) {
                    try {
                        string RuleName = element.Element("Name").Value;
                        // Enabled is read case-insensitively, so "True" and "TRUE" both count as
                        // on. A rule whose Name or Enabled element is missing throws, gets logged
                        // in debug mode and is skipped, and the remaining rules still load.
                        bool RuleEnabled = element.Element("Enabled").Value.ToLower() == "true";
                        AddNewRule(null, RuleEnabled, RuleName);
                        count++;
                    } catch (Exception ex) {
                        if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №504:   " + ex.Message); }
                    }
                }

            } catch (Exception ex) {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №505:   " + ex.Message); }
            }

            // The switch is inverted: checked means rules are off. ApplyChanges writes it back
            // with the same inversion.
            if (App.isEnabledMailRules(myMailBoxName)) {
                isEnabledRules.IsChecked = false;
            } else {
                isEnabledRules.IsChecked = true;
            }
            UpdateEmptyRules();
            return (count > 0);
        }

        private void TextBlock_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Builds one rule row and places it in the Rules panel. The row is a Grid whose children
        /// overlap at fixed left margins: add at 0, delete at 35, up at 70, down at 105, the switch
        /// at 120, and the name box from 255. The edit button is right-aligned. An empty name adds
        /// nothing and returns before UpdateEmptyRules.
        /// </summary>
        public void AddNewRule(object sender, bool RuleEnabled, string RuleName)
        {
            if (RuleName.Length == 0) {
                return;
            }
            
            try {

            Grid Rule = new Grid();
            Rule.VerticalAlignment = VerticalAlignment.Top;
            Rule.Margin = new Thickness(0, 0, 0, 10);
            Rule.Height = 35;
            Rule.Focusable = false;

            CheckBox RuleEnabledChk = new CheckBox();
            RuleEnabledChk.Style = (Style)this.FindResource("SwitchBoxStyle");
            // Save and edit code find the switch and the name box by these Uid values, so both
            // values must stay the same across all methods.
            RuleEnabledChk.Uid = "RuleEnabled";
            RuleEnabledChk.HorizontalAlignment = HorizontalAlignment.Left;
            // The row switch uses the same inversion as the global one: checked means the rule is
            // disabled.
            RuleEnabledChk.IsChecked = !RuleEnabled;
            RuleEnabledChk.Margin = new Thickness(120, 0, 0, 0);
            if (App.LockRulesEdit) {
                RuleEnabledChk.IsEnabled = false;
                RuleEnabledChk.IsHitTestVisible = false;
            } else {
                RuleEnabledChk.Checked += new RoutedEventHandler(RuleEnableChanged);
                RuleEnabledChk.Unchecked += new RoutedEventHandler(RuleEnableChanged);
            }
            Rule.Children.Add(RuleEnabledChk);

            // Each optional button sits in its own 30x30 Grid together with an icon Image that
            // ignores hit tests. The handlers rely on this shape: button, then container Grid,
            // then row Grid.
            if (App.LockRulesNew == false) {
                Grid btnAddCont = new Grid();
                btnAddCont.Opacity = 0.7;
                btnAddCont.Width = 30;
                btnAddCont.Height = 30;
                btnAddCont.HorizontalAlignment = HorizontalAlignment.Left;
                btnAddCont.Margin = new Thickness(0, 0, 5, 0);
                Button btnAdd = new Button();
                btnAdd.Width = 30;
                btnAdd.Height = 30;
                btnAdd.ToolTip = "Добавить правило";
                btnAdd.Style = (Style)this.FindResource("EnterButtonStyle");
                btnAdd.Click += new RoutedEventHandler(AddRule);
                btnAddCont.Children.Add(btnAdd);
                Image btnAddImg = new Image();
                btnAddImg.IsHitTestVisible = false;
                btnAddImg.Opacity = 0.8;
                btnAddImg.Source = new BitmapImage(new Uri(@"/graphics/btn_add24.png", UriKind.Relative));
                btnAddImg.Width = 24;
                btnAddImg.Height = 24;
                btnAddCont.Children.Add(btnAddImg);
                Rule.Children.Add(btnAddCont);
            }

            if (!App.LockRulesDelete) {
                Grid btnDeleteCont = new Grid();
                btnDeleteCont.Opacity = 0.7;
                btnDeleteCont.Width = 30;
                btnDeleteCont.Height = 30;
                btnDeleteCont.HorizontalAlignment = HorizontalAlignment.Left;
                btnDeleteCont.Margin = new Thickness(35, 0, 5, 0);
                Button btnDelete = new Button();
                btnDelete.Width = 30;
                btnDelete.Height = 30;
                btnDelete.ToolTip = "Удалить правило";
                btnDelete.Style = (Style)this.FindResource("EnterButtonStyle");
                btnDelete.Click += new RoutedEventHandler(DeleteRule);
                btnDeleteCont.Children.Add(btnDelete);
                Image btnDeleteImg = new Image();
                btnDeleteImg.IsHitTestVisible = false;
                btnDeleteImg.Opacity = 0.8;
                btnDeleteImg.Source = new BitmapImage(new Uri(@"/graphics/btn_delete24.png", UriKind.Relative));
                btnDeleteImg.Width = 24;
                btnDeleteImg.Height = 24;
                btnDeleteCont.Children.Add(btnDeleteImg);
                Rule.Children.Add(btnDeleteCont);
            }

            if (App.LockRulesEdit == false) {

                Grid btnMoveUpCont = new Grid();
                btnMoveUpCont.Opacity = 0.7;
                btnMoveUpCont.Width = 30;
                btnMoveUpCont.Height = 30;
                btnMoveUpCont.HorizontalAlignment = HorizontalAlignment.Left;
                btnMoveUpCont.Margin = new Thickness(70, 0, 5, 0);
                Button btnMoveUp = new Button();
                btnMoveUp.Width = 30;
                btnMoveUp.Height = 30;
                btnMoveUp.ToolTip = "Порядок выполнения правил - ВВЕРХ";
                btnMoveUp.Style = (Style)this.FindResource("EnterButtonStyle");
                btnMoveUp.Click += new RoutedEventHandler(MoveUpRule);
                btnMoveUpCont.Children.Add(btnMoveUp);
                Image btnMoveUpImg = new Image();
                btnMoveUpImg.IsHitTestVisible = false;
                btnMoveUpImg.Opacity = 0.8;
                btnMoveUpImg.Source = new BitmapImage(new Uri(@"/graphics/btn_up24.png", UriKind.Relative));
                btnMoveUpImg.Width = 24;
                btnMoveUpImg.Height = 24;
                btnMoveUpCont.Children.Add(btnMoveUpImg);
                Rule.Children.Add(btnMoveUpCont);

                Grid btnMoveDownCont = new Grid();
                btnMoveDownCont.Opacity = 0.7;
                btnMoveDownCont.Width = 30;
                btnMoveDownCont.Height = 30;
                btnMoveDownCont.HorizontalAlignment = HorizontalAlignment.Left;
                btnMoveDownCont.Margin = new Thickness(105, 0, 5, 0);
                Button btnMoveDown = new Button();
                btnMoveDown.Width = 30;
                btnMoveDown.Height = 30;
                btnMoveDown.ToolTip = "Порядок выполнения правил - ВНИЗ";
                btnMoveDown.Style = (Style)this.FindResource("EnterButtonStyle");
                btnMoveDown.Click += new RoutedEventHandler(MoveDownRule);
                btnMoveDownCont.Children.Add(btnMoveDown);
                Image btnMoveDownImg = new Image();
                btnMoveDownImg.IsHitTestVisible = false;
                btnMoveDownImg.Opacity = 0.8;
                btnMoveDownImg.Source = new BitmapImage(new Uri(@"/graphics/btn_down24.png", UriKind.Relative));
                btnMoveDownImg.Width = 24;
                btnMoveDownImg.Height = 24;
                btnMoveDownCont.Children.Add(btnMoveDownImg);
                Rule.Children.Add(btnMoveDownCont);
            }

            TextBox RuleTitle = new TextBox();
            RuleTitle.Style = (Style)this.FindResource("TextBoxUserStyle");
            RuleTitle.HorizontalAlignment = HorizontalAlignment.Stretch;
            RuleTitle.Margin = new Thickness(255, 0, 60, 0);
            RuleTitle.ToolTip = "Имя правила (дважды кликните для просмотра и редактирования правила)";
            RuleTitle.Uid = "RuleName";
            // Tag holds the name as it was loaded or last saved, while Text may be edited in
            // place. ApplyChanges uses the Tag to find the matching XML element.
            RuleTitle.Tag = RuleName;
            RuleTitle.Text = RuleName;
            RuleTitle.Opacity = 0.8;
            // NaN width lets the box stretch between its left margin of 255 and its right margin
            // of 60.
            RuleTitle.Width = double.NaN;
            RuleTitle.Height = 35;
            RuleTitle.Foreground = (Brush)this.FindResource("ThemeTextForeground");
            RuleTitle.FontSize = 15.333;
            // Double-click editing is attached only when editing isn't locked.
            if (App.LockRulesEdit) {
                RuleEnabledChk.IsEnabled = false;
                RuleEnabledChk.IsHitTestVisible = false;
            } else {
                RuleTitle.PreviewMouseDoubleClick += new MouseButtonEventHandler(EditRule);
            }
            Rule.Children.Add(RuleTitle);

            if (App.LockRulesEdit == false) {
                Grid btnEditCont = new Grid();
                btnEditCont.Opacity = 0.7;
                btnEditCont.Width = 30;
                btnEditCont.Height = 30;
                btnEditCont.HorizontalAlignment = HorizontalAlignment.Right;
                btnEditCont.Margin = new Thickness(0, 0, 25, 0);
                Button btnEdit = new Button();
                btnEdit.Width = 30;
                btnEdit.Height = 30;
                btnEdit.ToolTip = "Редактировать правило";
                btnEdit.Style = (Style)this.FindResource("EnterButtonStyle");
                btnEdit.Click += new RoutedEventHandler(EditRule);
                btnEditCont.Children.Add(btnEdit);
                Image btnEditImg = new Image();
                btnEditImg.IsHitTestVisible = false;
                btnEditImg.Opacity = 0.8;
                btnEditImg.Source = new BitmapImage(new Uri(@"/graphics/btn_edit24.png", UriKind.Relative));
                btnEditImg.Width = 26;
                btnEditImg.Height = 26;
                btnEditCont.Children.Add(btnEditImg);
                Rule.Children.Add(btnEditCont);
            }

            // When the add button of an existing row triggered this call, the new row goes
            // straight after that row. If that row is last, or there is only one row, the loop
            // breaks and the new row is appended at the end. With rows A, B, C and add pressed on
            // A, the new row lands at index 1, between A and B.
            if (sender != null) {
                if (Rules.Children.Count > 1) {
                    int index = -1;
                    Button btn = (Button)sender;
                    if (btn.Parent != null) {
                        Grid ParentContent = (Grid)btn.Parent;
                        if (ParentContent.Parent != null) {
                            Grid ParentRule = (Grid)ParentContent.Parent;
                            if (ParentRule.Children.Count != 0) {
                                foreach (UIElement item in Rules.Children) {
                                    index++;
                                    if ((Grid)item == ParentRule) {
                                        if (index + 1 == Rules.Children.Count) {
                                            break;
                                        }
                                        Rules.Children.Insert(index + 1, Rule);
                                        // This return skips UpdateEmptyRules, which only happens
                                        // when more than one row already exists.
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Rules.Children.Add(Rule);

            } catch (Exception ex) {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №506:   " + ex.Message); }
            }
            UpdateEmptyRules();
        }

        /// <summary>
        /// Saves the current list first, and if that fails and the user declines to ignore it,
        /// nothing is added. The new rule's name comes from App.NewRuleDialogue, and the new row
        /// starts enabled and sits after the clicked row. An empty name adds nothing.
        /// </summary>
        private void AddRule(object sender, RoutedEventArgs e)
        {
            if (!ApplyChanges()) {
                return;
            }
            string RName = App.NewRuleDialogue(myMailBoxName);
            AddNewRule(sender, true, RName);
        }

        /// <summary>
        /// Finds the clicked row through the button's two parents, names the rule in the
        /// confirmation text (upper-cased, or a generic phrase if the name box is empty) and
        /// removes the row only if the user confirms. The file keeps the rule until ApplyChanges
        /// rewrites it.
        /// </summary>
        private void DeleteRule(object sender, RoutedEventArgs e)
        {
            if (App.LockRulesDelete) {
                return;
            }
            try {

                if (sender == null) {
                    return;
                }
                Button btn = (Button)sender;

                if (btn.Parent == null) {
                    return;
                }
                Grid btnContent = (Grid)btn.Parent;

                if (btnContent.Parent == null) {
                    return;
                }
                Grid Rule = (Grid)btnContent.Parent;
                if (Rule.Children.Count == 0) {
                    return;
                }

                foreach (UIElement child in Rule.Children) {
                    if (child.Uid == "RuleName") {
                        string RuleName = ((TextBox)child).Text;

                        string s_RuleName = "это правило";
                        if (RuleName.Length > 0) {
                            s_RuleName = "правило «"+ RuleName.ToUpper() +"»";
                        }

                        if (App.ConfirmDialogue("Удаление правила", "Вы действительно хотите удалить "+ s_RuleName +"?")) {
                            Rules.Children.Remove(Rule);
                        }
                            
                        UpdateEmptyRules();
                        break;
                    }
                }

            } catch (Exception ex) {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №507:   " + ex.Message); }
            }
        }

        /// <summary>
        /// With no rows it only refreshes visibility. Otherwise, after confirmation, it removes
        /// every row from the panel. The files are deleted when ApplyChanges next runs with an
        /// empty list.
        /// </summary>
        private void btnDelAll_Click(object sender, RoutedEventArgs e)
        {
            if (App.LockRulesDelete) {
                return;
            }
            try {

                if (Rules.Children.Count == 0) {
                    UpdateEmptyRules();
                    return;
                }

                if (App.ConfirmDialogue("Удаление всех правил", "Вы действительно хотите удалить ВСЕ созданные правила?")) {
                    Rules.Children.Clear();
                    UpdateEmptyRules();
                }

            } catch (Exception ex) {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №508:   " + ex.Message); }
            }
        }

        private void RulesEnableChanged(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Setting DialogResult closes the dialog only after a successful save or an accepted
        /// "ignore" answer.
        /// </summary>
        private void NextStep()
        {
            if (ApplyChanges()) {
                DialogResult = true;
            }
        }

        /// <summary>
        /// Saves the global switch, then syncs the files with the rows. With no rows, both the
        /// rules file and the events file are deleted. If both files exist, a new rules document is
        /// built in row order. It returns true on success; otherwise it returns the user's answer
        /// to the "ignore the error?" dialog. A failed name check returns false with no dialog,
        /// though the switch is already saved by then.
        /// </summary>
        private bool ApplyChanges()
        {
            bool result = false;

            string Path;
            string Path2;

            try {
                // ENABLED FLAG
                App.setEnabledMailRules(myMailBoxName, (isEnabledRules.IsChecked == false));

                Path = App.MailRulesFile(myMailBoxName);
                Path2 = App.MailEventsFile(myMailBoxName);

                // RULES LIST
                if (Rules.Children.Count == 0) {

                    App.WaitForDeleteFile(Path);
                    App.WaitForDeleteFile(Path2);
                    // It only counts as a success if both files are really gone after the delete
                    // attempts.
                    result = !File.Exists(Path) && !File.Exists(Path2);

                } else if (File.Exists(Path) && File.Exists(Path2)) {

                    XDocument xd0 = null; // список правил
                    // The file is loaded once here. The query runs again over that same document
                    // for each row, so a Name changed for one row stays changed for later rows.
                    IEnumerable<XElement> Elements = XDocument.Load(Path).Elements("rules").Elements("rule").Select(c => c);

                    List<string> RulesNames = new List<string>();
                    string TempRuleName;

                    foreach (UIElement item in Rules.Children) {

                        Grid Sender = null;
                        try {
                            Sender = (Grid)item;
                        } catch (Exception ex) {
                            if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №509:   " + ex.Message); }
                        }

                        if (Sender != null) {

                            string OldName = "";
                            string RuleName = "";
                            string RuleEnabled = "False";
                            UIElement objRuleName = null;
                            foreach (UIElement child in Sender.Children) {

                                if (child.Uid == "RuleName") {
                                    objRuleName = child;

                                    TextBox objName = (TextBox)child;

                                    // OldName is the Tag, the name last loaded or saved. The XML
                                    // element is looked up by it, so a rule renamed in place but
                                    // not yet saved can still be found.
                                    OldName = App.TagToString(objName.Tag, objName.Text);
                                    RuleName = objName.Text;
                                }

                                if (child.Uid == "RuleEnabled") {
                                    if (((CheckBox)child).IsChecked == false) {
                                        RuleEnabled = "True";
                                    }
                                }
                            }

                            TempRuleName = "";
                            // Each name must be non-empty and unique regardless of case. For
                            // example, rows named "Spam" and "spam" fail on the second one, which
                            // then gets focus, and nothing is written.
                            if (RuleName.Length == 0) {
                                TempRuleName = "Имя правила не должно быть пустым!";
                            } else if (RulesNames.Count > 0 && RulesNames.IndexOf(RuleName.ToLower()) >= 0) {
                                TempRuleName = "В списке правил есть повторяющиеся имена!";
                            }
                            
                            if (TempRuleName.Length > 0) {
                                App.InformDialogue("Внимание!", TempRuleName);
                                if (objRuleName != null) {
                                    try {
                                        objRuleName.Focus();
                                    } catch (Exception ex) {
                                        if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №510:   " + ex.Message); }
                                    }
                                }
                                return false;
                            }

                            RulesNames.Add(RuleName.ToLower());

                            // The first element whose Name exactly equals OldName gets the new
                            // name and enabled flag and is added to the new document. Elements no
                            // row matches are left out, so deleted rows disappear from the file. A
                            // row with no matching element writes nothing.
                            foreach (XElement Rule in Elements) {
                                if (Rule.Element("Name").Value == OldName) {

                                    Rule.Element("Name").Value = RuleName;
                                    Rule.Element("Enabled").Value = RuleEnabled;

                                    if (xd0 == null) {
                                        // Adding an element that already belongs to the loaded
                                        // document places a copy in the new one. That is standard
                                        // LINQ to XML behaviour when the element has a parent.
                                        xd0 = new XDocument(new XElement("rules", Rule));
                                    } else {
                                        xd0.Element("rules").Add(Rule);
                                    }

                                    break;
                                }
                            }
                        }
                    }

                    // Save Rule
                    if (xd0 != null) {
                        App.WaitForDeleteFile(Path);
                        xd0.Save(Path);
                        result = File.Exists(Path);
                        // After a successful write, each Tag is set to the current Text, so the
                        // next save looks rules up by their new names.
                        if (result) {
                            foreach (UIElement item in Rules.Children) {
                                Grid row = item as Grid;
                                if (row == null) {
                                    continue;
                                }
                                foreach (UIElement child in row.Children) {
                                    if (child.Uid == "RuleName") {
                                        ((TextBox)child).Tag = ((TextBox)child).Text;
                                    }
                                }
                            }
                        }
                    }
                }

            } catch {
                result = false;
            }

            if (!result) {
                return App.ConfirmDialogue("Ошибка при сохранении правил", "К сожалению, невозможно полностью сохранить изменения в правилах из-за ошибки достпа! Проигнорировать?");
            }
            return true;
        }

        /// <summary>
        /// Saves the list first, then opens the edit dialogue for the clicked edit button's row by
        /// finding the row's name box. If the save fails and isn't ignored, the edit doesn't open.
        /// </summary>
        private void EditRule(object sender, RoutedEventArgs e)
        {
            if (App.LockRulesEdit) {
                return;
            }
            try {

                if (!ApplyChanges()) {
                    return;
                }

                if (sender == null) {
                    return;
                }
                Button btn = (Button)sender;

                if (btn.Parent == null) {
                    return;
                }
                Grid btnContent = (Grid)btn.Parent;

                if (btnContent.Parent == null) {
                    return;
                }
                Grid Rule = (Grid)btnContent.Parent;
                if (Rule.Children.Count == 0) {
                    return;
                }

                foreach (UIElement child in Rule.Children) {
                    if (child.Uid == "RuleName") {
                        TextBox childObj = (TextBox)child;
                        EditRuleNameField(childObj);
                        break;
                    }
                }

            } catch (Exception ex) {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №511:   " + ex.Message); }
            }
        }

        /// <summary>
        /// Double-click on the name box: the sender is the TextBox itself. This path opens the
        /// dialogue without saving first.
        /// </summary>
        private void EditRule(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            EditRuleNameField(sender);
        }

        /// <summary>
        /// Passes the saved name (Tag), the current text and the inverted switch state as
        /// "True"/"False" to App.EditRuleDialogue. If that returns a non-empty name that differs
        /// from either the saved name or the current text, the box's Text and Tag both become the
        /// returned name.
        /// </summary>
        private void EditRuleNameField(object sender)
        {
            if (App.LockRulesEdit) {
                return;
            }
            try {

                if (sender == null) {
                    return;
                }
                TextBox objName = (TextBox)sender;

                if (objName.Parent == null) {
                    return;
                }
                Grid Rule = (Grid)objName.Parent;
                if (Rule.Children.Count == 0) {
                    return;
                }

                // An unchecked switch means enabled, the same mapping ApplyChanges uses.
                string RuleEnabled = "False";
                foreach (UIElement child in Rule.Children) {
                    if (child.Uid == "RuleEnabled") {
                        if (((CheckBox)child).IsChecked == false) {
                            RuleEnabled = "True";
                        }
                    }
                }

                // Only a box tagged with the rule-name Uid is edited. Any other TextBox passed in
                // is ignored.
                if (objName.Uid == "RuleName") {

                    string RuleNameOld = App.TagToString(objName.Tag, objName.Text);
                    string RuleNameNew = App.EditRuleDialogue(myMailBoxName, RuleNameOld, objName.Text, RuleEnabled);

                    if (RuleNameNew.Length > 0) {
                        if (RuleNameNew != RuleNameOld || RuleNameNew != objName.Text) {
                            objName.Text = RuleNameNew;
                            objName.Tag = RuleNameNew;
                        }
                    }
                }

            } catch (Exception ex) {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №512:   " + ex.Message); }
            }
        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try {
                // Forces a full collection and waits for finalizers once the dialog is closed.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            } catch (Exception ex) {
                if (App.DebugMode) { App.DebugMsg("СОБЫТИЕ №513:   " + ex.Message); }
            }
        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help topic is the full type name after its first dot, so "PridaTix.dlgRules"
            // becomes "dlgRules".
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }

        private void help_Click(object sender, RoutedEventArgs e)
        {
            help_executed(sender, null);
        }
    }
}
