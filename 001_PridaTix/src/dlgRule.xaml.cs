/*
 * Implements a WPF dialog for one mail rule's match settings, hands the rule's events to a
 * dlgRuleEvent window, and writes the rule into the mailbox's rules XML file. The constructor
 * records the enlarged window size and applies the application scale through the ScaleValue
 * dependency property, which resizes the window within the desktop bounds. Enter or OK calls
 * NextStep, which disables this window and creates the events dialog once. For an existing rule,
 * NextStep first loads that rule's stored events into the events dialog. BackFromEvents re-enables
 * this window, and SavedEvents appends or updates the rule and closes with DialogResult true on
 * success.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Xml.Linq;
using System.Linq;

namespace PridaTix
{
    /// <summary>
    /// Interaction logic for dlgRule.xaml
    /// </summary>
    public partial class dlgRule : System.Windows.Window
    {
        /// <summary>
        /// Default is 1.0, and the coerce callback rejects NaN and values below 0.1.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register("ScaleValue", typeof(double), typeof(dlgRule),
            new UIPropertyMetadata(1.0, OnScaleValueChanged, OnCoerceScaleValue));

        /// <summary>
        /// Copied from App when the window is created, and selects both the events file and the
        /// rules file that this dialog reads and writes.
        /// </summary>
        public string myMailBoxName = App.myMailBoxName;

        public string RuleName = "";
        /// <summary>
        /// Kept as text and converted with App.StrToInt for the events dialog; when empty, no
        /// stored events are looked up.
        /// </summary>
        public string EventID = "";
        /// <summary>
        /// Written verbatim into the rule's Enabled element.
        /// </summary>
        public string RuleEnabled = "True";
        /// <summary>
        /// Chooses between appending a new rule and updating a stored one, and decides whether
        /// stored events are loaded.
        /// </summary>
        public bool isNewRule = true;

        /// <summary>
        /// Set only at the successful end of SavedEvents.
        /// </summary>
        public bool RuleSaved = false;
        /// <summary>
        /// Created by the first NextStep and reused afterwards, so name, EventID and loaded events
        /// are copied into it only once.
        /// </summary>
        dlgRuleEvent dlgruleevent = null;

        private double OrgWidth = 250, OrgHeight = 640;

        public dlgRule()
        {
            InitializeComponent();

            // The window is enlarged before its size is recorded, so scaling starts from the
            // enlarged size.
            this.Height += 30;
            this.Width += 10;

            OrgWidth = this.Width;
            OrgHeight = this.Height;

            // AppScale is a percentage: 125 gives 1.25, while 100 gives 1.0, which the setter
            // ignores.
            this.ScaleValue = ((double)App.AppScale / 100.0);
        }

        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            // The static callbacks forward to the instance virtuals only when the object is a
            // dlgRule.
            dlgRule mainWindow = o as dlgRule;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o,
             DependencyPropertyChangedEventArgs e)
        {
            dlgRule mainWindow = o as dlgRule;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        protected virtual double OnCoerceScaleValue(double value)
        {
            // NaN becomes 1.0 and values under 0.1 are raised to 0.1, so 0.05 is stored as 0.1;
            // there is no upper limit here.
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
                // At exactly 1.0 nothing is applied, so the window keeps its designed size and no
                // transform is set.
                if (value == (double)1.0) return;
                SetValue(ScaleValueProperty, value);
                ApplicationScaleTransform.ScaleX = value;
                ApplicationScaleTransform.ScaleY = value;

                // Example: a recorded width of 260 at scale 1.5 gives 390, which is cut to
                // App.deskWidth if wider; height is handled the same way.
                double WW = OrgWidth * value, HH = OrgHeight * value;

                if (WW >= App.deskWidth) WW = App.deskWidth;
                if (HH >= App.deskHeight) HH = App.deskHeight;

                this.Width = WW;
                this.Height = HH;
            }
        }
        private void RibbonWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                base.OnKeyDown(e);
                // Return advances to the events step and Escape closes the window; any exception
                // from either is swallowed.
                switch (e.Key)
                {
                    case Key.Return: NextStep(); break;
                    case Key.Escape: Close(); break;
                }
            }
            catch { }
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            NextStep();
        }

        private void NextStep()
        {
            try
            {
                // This caption fragment goes into the events dialog title; for an existing rule,
                // App.CanCreateRule is checked with the upper-cased name first, and a false result
                // leaves the window untouched.
                string rule_text = "нового правила";
                if (!isNewRule)
                {
                    if (!App.CanCreateRule(RuleNameField.Text.ToUpper(), 1)) return;
                    rule_text = "правила «" + RuleNameField.Text.ToUpper() + "»";
                }


                // Input stays blocked while the events dialog is open, and only BackFromEvents
                // turns it back on.
                this.IsHitTestVisible = false;

                string xmlEvents = App.MailEventsFile(this.myMailBoxName);

                // The setup below runs only the first time; later calls just show the same events
                // dialog again.
                if (dlgruleevent == null)
                {
                    dlgruleevent = new dlgRuleEvent();
                    dlgruleevent.ParentRule = this;
                    dlgruleevent.myMailBoxName = this.myMailBoxName;
                    
                    dlgruleevent.isNewRule = this.isNewRule;

                    // Existing rules get a different header image in the events dialog.
                    if (!isNewRule)
                        dlgruleevent.dlgImage.Source = new BitmapImage(new Uri("/graphics/dlgRule.png", UriKind.Relative));

                    dlgruleevent.RuleName = this.RuleNameField.Text;
                    dlgruleevent.EventID = App.StrToInt(this.EventID);
                    dlgruleevent.Title = "События " + rule_text + " для " + myMailBoxName;

                    int eventcount = 0;
                    if (!isNewRule)
                    {
                        if ((this.EventID.Length > 0) && (File.Exists(xmlEvents)))
                        {
                            try
                            {
                                // The events file holds events/event elements with ID, Event and
                                // Value children. Every event whose ID equals this rule's EventID
                                // and whose Event index is not negative is passed to SetEvent.
                                var evs = from c in XDocument.Load(xmlEvents).Elements("events").Elements("event")
                                          select c;

                                foreach (var evnt in evs)
                                {
                                    if (evnt.Element("ID").Value == this.EventID)
                                    {
                                        int evidx = App.StrToInt(evnt.Element("Event").Value);
                                        if (evidx >= 0)
                                        {
                                            try
                                            {
                                                dlgruleevent.SetEvent(null, evidx, evnt.Element("Value").Value);
                                                eventcount++;
                                            }
                                            catch (Exception e)
                                            {
                                                // A failing event is logged and the loop continues
                                                // with the next one.
                                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №473:   " + e.Message);
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e) { if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №474:   " + e.Message); }
                        }
                    }

                    // If nothing was loaded (new rule, empty EventID, no file, no match, or all
                    // loads failed), the events dialog starts with one blank event.
                    if (eventcount == 0) dlgruleevent.AddNewEvent();
                }

                // The flag is reset each time the events dialog is shown again.
                dlgruleevent.clickBack = false;
                dlgruleevent.Show();

            }
            catch (Exception e)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №475:   " + e.Message);
            }
        }

        public void BackFromEvents()
        {
            this.IsHitTestVisible = true;
        }

        public void SavedEvents()
        {
            try
            {
                if (this.isNewRule)
                {
                    // For a new rule, the name entered in the events dialog replaces the name
                    // field.
                    this.RuleNameField.Text = dlgruleevent.RuleName;
                }

                RuleName = RuleNameField.Text;

                string xmlFile = App.MailRulesFile(this.myMailBoxName);

                if (isNewRule)
                {
                    // A new rule is written only when the events dialog reports a positive
                    // EventID; otherwise an error is shown and nothing is saved.
                    if(dlgruleevent.EventID > 0)
                    {

                        // The Сondition element name starts with the Cyrillic С, and the update
                        // branch looks it up by the same spelling, so both must stay identical.
                        XElement el = new XElement("rule",
                                new XElement("Name", RuleName),
                                new XElement("Enabled", RuleEnabled),
                                new XElement("Object", RuleObject.SelectedIndex.ToString()),
                                new XElement("Сondition", RuleСondition.SelectedIndex.ToString()),
                                new XElement("SearchField", RuleSearchField.SelectedIndex.ToString()),
                                new XElement("SearchText", RuleSearchText.Text),

                                new XElement("EventID", dlgruleevent.EventID)
                            );

                        // Appends to the existing rules root, or creates a file with a new rules
                        // root when none exists.
                        if (File.Exists(xmlFile))
                        {
                            //----------- Добавить -----------------------------
                            XDocument xdoc = XDocument.Load(xmlFile);
                            xdoc.Element("rules").Add(el);

                            xdoc.Save(xmlFile);
                        }
                        else
                        {
                            //------------ Создать -------------------------------
                            XDocument newxdoc = new XDocument(
                                    new XElement("rules", el)
                                );

                            newxdoc.Save(xmlFile);
                        }
                        // The file is checked again after saving, and a missing file is reported
                        // as a disk access error.
                        if (!File.Exists(xmlFile))
                        {

                            App.InformDialogue("Ошибка!", "Возникла ошибка доступа к диску! Невозможно сохранить файл «" + xmlFile + "»");

                            return;
                        }
                    }
                    else
                    {
                        App.InformDialogue("Ошибка!", "Невозможно сохранить события для правила!");
                        return;
                    }
                }

                else
                {
                    // When editing, the rule counts as saved only if a matching stored rule was
                    // written.
                    bool ruleWritten = false;
                    if (File.Exists(xmlFile))
                    {
                        XDocument xdoc = XDocument.Load(xmlFile);

                        // Stored rules are matched on Name against App.TagToString of the field's
                        // Tag and Text. Only the first match is updated and saved; its EventID
                        // element is left as it was.
                        var emps = from emp in xdoc.Elements("rules").Elements("rule")
                                   select emp;

                        foreach (var el in emps)
                        {
                            try
                            {
                                string n1 = el.Element("Name").Value;
                                string n2 = App.TagToString(RuleNameField.Tag, RuleNameField.Text);

                                if (n1 == n2)
                                {
                                    el.Element("Name").Value = RuleName;
                                    el.Element("Enabled").Value = RuleEnabled;
                                    el.Element("Object").Value = RuleObject.SelectedIndex.ToString();
                                    el.Element("Сondition").Value = RuleСondition.SelectedIndex.ToString();
                                    el.Element("SearchField").Value = RuleSearchField.SelectedIndex.ToString();
                                    el.Element("SearchText").Value = RuleSearchText.Text;
                                    xdoc.Save(xmlFile);
                                    ruleWritten = true;
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                // A rule lacking one of these child elements throws here, and it
                                // is logged and skipped.
                                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №476:   " + e.Message);
                            }
                        }
                    }
                    if (!ruleWritten)
                    {
                        App.InformDialogue("Ошибка!", "Невозможно сохранить правило «" + RuleName + "»!");
                        return;
                    }
                }

                RuleSaved = true;
                // Setting DialogResult closes the window when it was opened with ShowDialog; any
                // exception reaches the catch below and is shown to the user.
                this.DialogResult = true;
            }
            catch (Exception e)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №477:   " + e.Message);
                App.InformDialogue("Ошибка!", "Невозможно сохранить правило! " + e.Message);
            }
        }

        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Forces a full collection and waits for finalizers each time the window closes.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception er)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №478:   " + er.Message);
            }
        }

        private void help_executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The help topic is the type name after its first dot, so "PridaTix.dlgRule" gives
            // "dlgRule".
            App.ShowHelp(this.GetType().ToString().Substring(this.GetType().ToString().IndexOf(".") + 1));
        }

        private void help_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Passes null event arguments, which help_executed does not use.
            help_executed(sender, null);
        }
    }
}
