/*
 * Exports contacts from _contactPanel in a mode chosen by a tag. The modes are Outlook contacts
 * through Office interop, one shared vCard 2.1 file, one vCard per contact, and, for any other
 * tag, a copy of each stored .contact file. Selected contacts are exported when any are selected;
 * otherwise every list item whose container exists, is visible and is fully opaque. In file modes
 * a contact counts as exported once its output file exists; in Outlook mode it counts once its
 * item is saved. Failures set err. The count n and err then choose one of six result messages.
 */
#region

using System.IO;
using System.Windows;
using System.Windows.Interop;
using DP_Contacts;
using DP_WPF.Controls;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using RibbonMenuItem = DP_WPF.Controls.RibbonMenuItem;

#endregion

namespace PridaTix
{
    public partial class MainForm
    {
        public void _OnExportVcf(object sender, RoutedEventArgs e)
        {
            // The clicked RibbonMenuItem's Uid is the export tag. A sender of any other type
            // throws InvalidCastException.
            var item = (RibbonMenuItem) sender;
            ExportVcf(item.Uid);
        }

        /// <summary>
        /// tagVCF="outlook" - экспорт в OUTLOOK
        /// tagVCF="vcf" - экспорт выбранных контактов в один файл, с учетом шаблонов имени в формате vCard2.1
        /// tagVCF="vcfs" - экспорт нескольких выбранных контактов в формате vCard2.1
        /// </summary>
        /// <param name="tagVCF"></param>
        public void ExportVcf(string tagVCF)
        {
            // An empty fileVCF makes the file modes ask through a dialog, and the result message
            // is shown.
            ExportVcf(tagVCF, "", true);
        }

        /// <summary>
        /// tagVCF="outlook" - экспорт в OUTLOOK
        /// tagVCF="vcf" - экспорт выбранных контактов в один файл, с учетом шаблонов имени в формате vCard2.1
        /// tagVCF="vcfs" - экспорт нескольких выбранных контактов в формате vCard2.1
        /// fileVCF=путь_короткое_имя - полный путь файла vCard для экспорта
        /// </summary>
        /// <param name="tagVCF"></param>
        /// <param name="fileVCF"></param>
        /// <param name="ShowMsg"></param>
        public void ExportVcf(string tagVCF, string fileVCF, bool ShowMsg)
        {
            try
            {
                var rez1 = tagVCF == "vcf";
                var rez2 = tagVCF == "vcfs";
                var isOutLook = tagVCF == "outlook";

                var head = "Экспорт контактов";

                // The method stops only when the list is empty as well as unselected. A non-empty
                // list with nothing selected falls through to exporting its visible items.
                if (_contactPanel.SelectedItems.Count == 0 && _contactPanel.Items.Count == 0)
                {
                    App.InformDialogue(head, "Выберите контакты для экспорта!");
                    return;
                }

                var err = false;
                var n = 0;

                // The dialogs start in the save folder. Afterwards, whatever
                // App.Path_Dialog_Open_Folder holds becomes the new save folder, and the previous
                // open folder is put back.
                var Path_Dialog1 = App.Path_Dialog_Open_Folder;
                App.Path_Dialog_Open_Folder = App.Path_Dialog_Save_Files;

                string Path1 = "";
                Microsoft.Office.Interop.Outlook.Application objApp = null;

                if (isOutLook)
                {
                    // Creating the interop Application connects to Outlook. The default Contacts
                    // folder is looked up only to check access. A COM exception here reaches the
                    // outer catch and its Outlook warning.
                    objApp = new Microsoft.Office.Interop.Outlook.Application();

                    if (objApp.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts) == null)
                    {
                        App.WarningDialogue("Ошибка доступа к контактам Microsoft Outlook");
                        try
                        {
                            // This only drops the local reference to the Outlook application.
                            objApp = null;
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1390:   " + ex.Message);
                            }
                        }
                        return;
                    }
                }
                else if (fileVCF.Length > 0)
                {
                    // A given fileVCF is used as is, as a file in vcf mode or as a folder in the
                    // others.
                    Path1 = fileVCF;
                }
                else if (rez1)
                {
                    // vcf mode asks for a file name, with contacts.vcf as the default. The other
                    // file modes ask for a folder, and a backslash is appended to it.
                    Path1 = App.dlgSaveFileName(new WindowInteropHelper(this).Handle, "contacts.vcf", "Формат vCard (*.vcf)");
                }
                else
                {
                    Path1 = App.dlgFolderPath(new WindowInteropHelper(this).Handle, "Путь для сохранения выбранных контактов...") + "\\";
                }

                App.Path_Dialog_Save_Files = App.Path_Dialog_Open_Folder;
                App.Path_Dialog_Open_Folder = Path_Dialog1;

                if (!isOutLook)
                {
                    // A path shorter than 3 characters counts as no choice. If the folder dialog
                    // returns an empty string, the appended backslash gives a length of 1 and the
                    // export stops here.
                    if (Path1.Length < 3)
                    {
                        return;
                    }
                    // The one file of "vcf" mode gets the contacts added to it: it starts empty.
                    if (rez1) App.WaitForDeleteFile(Path1);

                    // Per-contact modes create the folder if it is missing, and stop if it still
                    // doesn't exist afterwards.
                    if (!rez1)
                    {
                        if (!Directory.Exists(Path1))
                        {
                            Directory.CreateDirectory(Path1);
                        }
                        if (!Directory.Exists(Path1))
                        {
                            return;
                        }
                    }
                }

                // The wait message stays up through both export loops and is hidden after them.
                App.Inform("Подождите...", "Выполняется экспорт контактов...");

                try
                {
                    // Selected contacts take priority. The two branches below apply the same
                    // per-mode steps to different item sets.
                    if (_contactPanel.SelectedItems.Count > 0)
                    {
                        //--------
                        foreach (var item1 in _contactPanel.SelectedItems)
                        {
                            var ctt1 = item1 as Contact;
                            if (ctt1 != null)
                            {
                                try
                                {
                                    var nm = "";
                                    // nm is the target folder with a trailing slash for the
                                    // per-contact file modes. For vcf and Outlook it stays empty.
                                    if (!rez1 && !isOutLook)
                                    {
                                        nm = App.AddSlashPath(Path1);
                                    }
                                    var file_ = "";
                                    if (isOutLook)
                                    {
                                        // A contact whose stored file is missing is skipped
                                        // without setting err, in every mode.
                                        if (App.SafeFileExists(ctt1.Path))
                                        {
                                            try
                                            {
                                                var myItem = (ContactItem) objApp.CreateItem(OlItemType.olContactItem);

                                                // Only the default name and email, company,
                                                // department, two street addresses and four phone
                                                // numbers are mapped. FirstName and FullName both
                                                // get the formatted name.
                                                var nmm = ctt1.Names.Default;
                                                myItem.FirstName = nmm.FormattedName;
                                                myItem.FullName = myItem.FirstName;
                                                var eml = ctt1.EmailAddresses.Default;
                                                myItem.Email1Address = eml.Address;
                                                var ctInf = new ContactInfo(ctt1);
                                                myItem.CompanyName = ctInf.Job.Company;
                                                myItem.Department = ctInf.Job.Department;
                                                myItem.HomeAddressStreet = ctInf.HomeAddress.Street;
                                                myItem.MobileTelephoneNumber = ctInf.HomePhone.Number;
                                                myItem.HomeTelephoneNumber = ctInf.HomeFax.Number;
                                                myItem.BusinessTelephoneNumber = ctInf.WorkPhone.Number;
                                                myItem.BusinessFaxNumber = ctInf.WorkFax.Number;
                                                myItem.BusinessAddressStreet = ctInf.WorkAddress.Street;
                                                myItem.Save();
                                                n++;
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failed Outlook save is only logged and doesn't
                                                // set err, so the result message depends on n alone.
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1391:   " + ex.Message);
                                                }
                                            }
                                        }
                                    }
                                        //---------------------------------------------------
                                    else
                                    {
                                        // In "vcf" mode every contact is added to the end of the
                                        // one chosen file, which was cleared before the loop.
                                        if (rez1)
                                        {
                                            file_ = Path1;
                                        }
                                        else if (rez2)
                                        {
                                            // App.SetNumName builds the file name from the folder
                                            // and the stored file's base name with the new
                                            // extension. The folder is prefixed again here.
                                            file_ = nm +
                                                    App.SetNumName(nm, App.ExtractFileNameWithoutExt(ctt1.Path), ".vcf");
                                        }
                                        else
                                        {
                                            file_ = nm +
                                                    App.SetNumName(nm, App.ExtractFileNameWithoutExt(ctt1.Path),
                                                                   ".contact");
                                        }
                                        if (App.SafeFileExists(ctt1.Path))
                                        {
                                            if (!rez1)
                                            {
                                                // Per-contact exports also get a .cer file with the
                                                // same folder and base name. In vcf mode no
                                                // per-contact certificate is written; ExportKeysSST
                                                // runs once after the loop instead.
                                                ExportCert(ctt1,
                                                    App.AddSlashPath(
                                                        App.ExtractFilePath(file_)) + App.ExtractFileNameWithoutExt(
                                                                                          file_) +
                                                    ".cer");
                                            }
                                            if (rez1 || rez2)
                                            {
                                                // vcf and vcfs write vCard 2.1. Other tags copy the
                                                // stored file and overwrite a file of the same name.
                                                Contact.SaveToVCard21(ctt1, file_);
                                            }
                                            else
                                            {
                                                File.Copy(ctt1.Path, file_, true);
                                            }
                                            // Success is judged by the file existing afterwards.
                                            // In vcf mode the single file exists after the first
                                            // contact, so each later contact counts whenever its
                                            // save doesn't throw.
                                            if (App.SafeFileExists(file_))
                                            {
                                                n++;
                                            }
                                            else
                                            {
                                                err = true;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    // An exception for one contact sets err and moves on to the
                                    // next.
                                    err = true;
                                }
                            }
                        }
                        if (rez1)
                        {
                            // ExportKeysSST gets the folder that holds the chosen vcf file.
                            ExportKeysSST(App.ExtractFilePath(Path1));
                        }
                    }
                        //--------
                    else if (_contactPanel.Items.Count > 0)
                    {
                        // The Contact loop variable casts every item, so a non-Contact item
                        // throws. That ends the loop through the outer catch, which sets err.
                        foreach (Contact item2 in _contactPanel.Items)
                        {
                            // Items with no generated container, or whose container is hidden or
                            // not fully opaque, are skipped without counting as errors.
                            var containerFromItem =
                                _contactPanel.ItemContainerGenerator.ContainerFromItem(item2) as System.Windows.Controls.ListViewItem;
                            if (containerFromItem != null &&
                                containerFromItem.Visibility == Visibility.Visible &&
                                containerFromItem.Opacity == 1)
                            {
                                try
                                {
                                    var nm = "";
                                    if (!rez1 && !isOutLook)
                                    {
                                        nm = App.AddSlashPath(Path1);
                                    }
                                    var file_ = "";
                                    if (isOutLook)
                                    {
                                        if (App.SafeFileExists(item2.Path))
                                        {
                                            try
                                            {
                                                var myItem = (ContactItem) objApp.CreateItem(OlItemType.olContactItem);

                                                var nmm = item2.Names.Default;
                                                myItem.FirstName = nmm.FormattedName;
                                                myItem.FullName = myItem.FirstName;
                                                var eml = item2.EmailAddresses.Default;
                                                myItem.Email1Address = eml.Address;
                                                var ctInf = new ContactInfo(item2);
                                                myItem.CompanyName = ctInf.Job.Company;
                                                myItem.Department = ctInf.Job.Department;
                                                myItem.HomeAddressStreet = ctInf.HomeAddress.Street;
                                                myItem.MobileTelephoneNumber = ctInf.HomePhone.Number;
                                                myItem.HomeTelephoneNumber = ctInf.HomeFax.Number;
                                                myItem.BusinessTelephoneNumber = ctInf.WorkPhone.Number;
                                                myItem.BusinessFaxNumber = ctInf.WorkFax.Number;
                                                myItem.BusinessAddressStreet = ctInf.WorkAddress.Street;
                                                myItem.Save();
                                                n++;
                                            }
                                            catch (Exception ex)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №1392:   " + ex.Message);
                                                }
                                            }
                                        }
                                    }
                                        //---------------------------------------------------
                                    else
                                    {
                                        // The same per-mode naming as for selected contacts: the
                                        // shared file for vcf, and numbered .vcf or .contact names
                                        // in the folder otherwise.
                                        if (rez1)
                                        {
                                            file_ = Path1;
                                        }
                                        else if (rez2)
                                        {
                                            file_ = nm +
                                                    App.SetNumName(nm, App.ExtractFileNameWithoutExt(item2.Path),
                                                                   ".vcf");
                                        }
                                        else
                                        {
                                            file_ = nm +
                                                    App.SetNumName(nm, App.ExtractFileNameWithoutExt(item2.Path),
                                                                   ".contact");
                                        }
                                        if (App.SafeFileExists(item2.Path))
                                        {
                                            if (!rez1)
                                            {
                                                ExportCert(item2,
                                                    App.AddSlashPath(
                                                        App.ExtractFilePath(file_)) + App.ExtractFileNameWithoutExt(
                                                                                          file_) +
                                                    ".cer");
                                            }
                                            if (rez1 || rez2)
                                            {
                                                Contact.SaveToVCard21(item2, file_);
                                            }
                                            else
                                            {
                                                File.Copy(item2.Path, file_, true);
                                            }
                                            if (App.SafeFileExists(file_))
                                            {
                                                n++;
                                            }
                                            else
                                            {
                                                err = true;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                    err = true;
                                }
                            }
                        }
                        if (rez1)
                        {
                            ExportKeysSST(App.ExtractFilePath(Path1));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure outside the per-contact handlers ends the export. The contacts
                    // already counted in n still show in the message.
                    err = true;
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1393:   " + ex.Message);
                    }
                }

                try
                {
                    if (isOutLook)
                    {
                        try
                        {
                            // Only the local reference is dropped here.
                            objApp = null;
                        }
                        catch (Exception ex)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №1394:   " + ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №1395:   " + ex.Message);
                    }
                }

                App.InformHide();
                var resultMessage = "Экспорт завершен с ошибками!";
                var msg1 = "В процессе экспорта возникли ошибки достпа, ";
                // The message depends on whether n is 0, 1 or more, and on whether err was set.
                // For example, n = 3 with err set gives the partial-success text.
                if (n == 0)
                {
                    if (err)
                    {
                        resultMessage = msg1 + "поэтому не удалось экспортировать ни одного контакта!";
                    }
                    else
                    {
                        resultMessage = "Не было экспортировано ни одного контакта!";
                    }
                }
                else if (n == 1)
                {
                    if (err)
                    {
                        resultMessage = msg1 + "но все же удалось успешно экспортировать один контакт!";
                    }
                    else
                    {
                        resultMessage = "Выбранный контакт успешно экспортирован!";
                    }
                }
                else
                {
                    if (err)
                    {
                        resultMessage = msg1 + "но все же удалось успешно экспортировать некоторые контакты!";
                    }
                    else
                    {
                        resultMessage = "Все выбранные контакты успешно экспортированы!";
                    }
                }
                // The result dialog is shown only when ShowMsg is true.
                if (ShowMsg)
                {
                    App.InformDialogue(head + " завершен", resultMessage);
                }
            }
            catch
            {
                // Any failure not caught inside, including creating the Outlook application, ends
                // here with the Outlook warning, whatever the mode.
                App.WarningDialogue("Нет доступа к Microsoft OutLook!");
            }
        }
    }
}
