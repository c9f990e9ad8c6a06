using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace PridaTix
{
    /// <summary>
    /// Правила старого редактора (dlgRules / dlgRule / dlgRuleEvent) и импорт из Zenrenix CA.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        #region Правила

        /// <summary>
        /// A rule name may be used when it is not empty and the current mailbox's mailrules.xml
        /// holds it (ignoring case) no more than CountAllowed times: 0 for a new rule, 1 when the
        /// rule being edited keeps its own name. Otherwise the user is told why and false returned.
        /// </summary>
        public static bool CanCreateRule(string RuleName, int CountAllowed = 0)
        {
            string name = (RuleName ?? "").Trim();
            if (name.Length == 0)
            {
                WarningDialogue("Задайте имя для правила!");
                return false;
            }
            int count = 0;
            try
            {
                string rulesFile = MailRulesFile(myMailBoxName);
                if (SafeFileExists(rulesFile))
                {
                    count = XDocument.Load(rulesFile).Descendants("rule")
                        .Count(r => r.Element("Name") != null && r.Element("Name").Value.Trim().ToUpper() == name.ToUpper());
                }
            }
            catch (Exception ex)
            {
                if (DebugMode) DebugMsg("СОБЫТИЕ №2652:   " + ex.Message);
            }
            if (count > CountAllowed)
            {
                WarningDialogue("Правило «" + name.ToUpper() + "» уже существует! Задайте другое имя.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a rule for the mailbox with dlgRule; returns its name, or "" when cancelled.
        /// </summary>
        public static string NewRuleDialogue(string MailBox)
        {
            if (LockRulesNew) return "";
            try
            {
                dlgRule dlg = new dlgRule();
                dlg.myMailBoxName = MailBox;
                dlg.isNewRule = true;
                dlg.Title = "Новое правило для " + MailBox;
                FillRuleDialogue(dlg);
                dlg.RuleNameField.Text = "Моё правило";
                return ShowRuleDialogue(dlg);
            }
            catch (Exception ex)
            {
                if (DebugMode) DebugMsg("СОБЫТИЕ №2653:   " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Edits the rule stored under OldName (shown as ShownName) with dlgRule; returns the name
        /// it has afterwards, or "" when cancelled.
        /// </summary>
        public static string EditRuleDialogue(string MailBox, string OldName, string ShownName, string RuleEnabled)
        {
            if (LockRulesEdit) return "";
            try
            {
                dlgRule dlg = new dlgRule();
                dlg.myMailBoxName = MailBox;
                dlg.isNewRule = false;
                dlg.RuleEnabled = RuleEnabled;
                dlg.Title = "Правило «" + ShownName + "» для " + MailBox;
                FillRuleDialogue(dlg);
                dlg.RuleNameField.Text = ShownName;
                dlg.RuleNameField.Tag = OldName;
                string rulesFile = MailRulesFile(MailBox);
                if (SafeFileExists(rulesFile))
                {
                    XElement rule = XDocument.Load(rulesFile).Descendants("rule")
                        .FirstOrDefault(r => r.Element("Name") != null && r.Element("Name").Value == OldName);
                    if (rule != null)
                    {
                        Func<string, string> v = n => rule.Element(n) == null ? "" : rule.Element(n).Value;
                        dlg.EventID = v("EventID");
                        dlg.RuleObject.SelectedIndex = ComboIndex(dlg.RuleObject, v("Object"));
                        dlg.RuleСondition.SelectedIndex = ComboIndex(dlg.RuleСondition, rule.Element("Сondition") != null ? v("Сondition") : v("Condition"));
                        dlg.RuleSearchField.SelectedIndex = ComboIndex(dlg.RuleSearchField, v("SearchField"));
                        dlg.RuleSearchText.Text = v("SearchText");
                    }
                }
                return ShowRuleDialogue(dlg);
            }
            catch (Exception ex)
            {
                if (DebugMode) DebugMsg("СОБЫТИЕ №2654:   " + ex.Message);
                return "";
            }
        }

        private static int ComboIndex(System.Windows.Controls.ItemsControl combo, string value)
        {
            int i = StrToInt(value, 0);
            return i >= 0 && i < combo.Items.Count ? i : 0;
        }

        /// <summary>
        /// The choice lists of dlgRule, in the order the stored indexes mean (the same as dlgSorter
        /// and the sorting of incoming mail): object, condition and search field.
        /// </summary>
        private static void FillRuleDialogue(dlgRule dlg)
        {
            dlg.RuleObject.Items.Add("Входящие письма");
            dlg.RuleСondition.Items.Add("Содержит");
            dlg.RuleСondition.Items.Add("Не содержит");
            foreach (string f in new[] { "Любое поле", "Тема", "Текст письма", "Отправитель", "Получатели", "Вложения", "Дата" })
                dlg.RuleSearchField.Items.Add(f);
            dlg.RuleObject.SelectedIndex = 0;
            dlg.RuleСondition.SelectedIndex = 0;
            dlg.RuleSearchField.SelectedIndex = 0;
        }

        private static string ShowRuleDialogue(dlgRule dlg)
        {
            PlaySound("dialogue");
            canTopInfo = false;
            try
            {
                if (mainform != null && mainform.IsLoaded) dlg.Owner = mainform;
            }
            catch { }
            dlg.ShowDialog();
            canTopInfo = true;
            return dlg.RuleSaved ? dlg.RuleName : "";
        }

        #endregion

        #region Zenrenix CA

        /// <summary>
        /// First-start import from a Zenrenix CA installation: the same job as ImportDipostCA
        /// (dlgImport1 "dipostca" takes its mailboxes, folders, letters and address book).
        /// </summary>
        public static bool ImportZenrenixCA()
        {
            return ImportDipostCA();
        }

        #endregion
    }
}
