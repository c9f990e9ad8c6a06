/*
 * Packs files and folders into a zip archive, with an optional password, and unpacks an archive
 * into a folder, showing progress and dialogs through App. Zipping keeps its state in static
 * fields. ZipFiles builds the flat list in ar, opens oZipStream, sets nFile to zero and calls
 * ProcessNextFile, which advances nFile and writes one entry per pass until the list ends, the
 * user cancels or a copy fails. UnZipFiles walks the archive's entries, asks for a password when
 * it meets an encrypted entry, writes files only inside the output folder and records them in
 * UnzipFiles. UnZipFinish reads that list to choose the closing message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using DP_Archive.Zip;
using DP_Archive.Core;
using DP_Archive.Zip.Compression.Streams;

namespace PridaTix
{
    public static class DioZip
    {
        /// <summary>
        /// Set by each ZipFiles call that gets past its guard. Nothing in this class clears it.
        /// </summary>
        public static bool wasStarted = false;
        /// <summary>
        /// True while a zip run is in progress. ZipFiles refuses to start and ZipReady reports
        /// false while it is set.
        /// </summary>
        public static bool isWork = false;
        /// <summary>
        /// Set by ProcessNextFile when the user confirms a cancel. It is checked once per pass and
        /// cleared when the run ends.
        /// </summary>
        public static bool BreakZipping = false;
        /// <summary>
        /// Flat list of paths to archive, built by GenerateFileList. Items ending in "/" stand for
        /// empty folders.
        /// </summary>
        static ArrayList ar = null;
        /// <summary>
        /// Position of the current item in ar, counted from 1. ZipFiles sets it to 0, and each pass
        /// of ProcessNextFile adds one before using it.
        /// </summary>
        static int nFile = 0;
        static ZipOutputStream oZipStream = null;
        /// <summary>
        /// The paths given to ZipFiles, kept so that ProcessNextFile can tell which input folder a
        /// listed file came from.
        /// </summary>
        static List<string> InputPathes = null;
        /// <summary>
        /// Paths written by the latest UnZipFiles run. That run clears the list when it starts.
        /// </summary>
        static List<string> UnzipFiles = new List<string>();
        /// <summary>
        /// Root of the output zip path. Error messages ending in " диске." get this root in place
        /// of their final period.
        /// </summary>
        static string ZIPDRIVE = "";

        /// <summary>
        /// Returns true only when ProcessNextFile runs through the whole list. On false, including
        /// an empty list or an exception, the output file is passed to App.WaitForDeleteFile,
        /// except on the early guard return.
        /// </summary>
        public static bool ZipFiles(List<string> inputPathes, string outputZipFile, string password)
        {
            bool retVal = false;

            // Clears a click left over from earlier, so the first pass of ProcessNextFile does not
            // ask whether to cancel.
            App.InfoClicked = false;

            try
            {
                // Refuses a second run while one is in progress, for example one started by a
                // message pumped through DoEvents in ProcessNextFile. This return skips the delete
                // below and leaves the flags untouched.
                if (isWork || inputPathes.Count == 0 || outputZipFile == "")
                    return false;

                ZIPDRIVE = Path.GetPathRoot(outputZipFile);

                isWork = true;
                wasStarted = true;
                BreakZipping = false;

                try
                {
                    InputPathes = inputPathes;

                    ar = GenerateFileList(InputPathes);   // generate file list
                    // File.Create replaces any existing file with the same name.
                    oZipStream = new ZipOutputStream(File.Create(outputZipFile));   // create zip stream
                    // With a null or empty password the Password property is left unset.
                    if (   password != null && 
                           password != string.Empty )
                    {
                        oZipStream.Password = password;
                    }
                    oZipStream.SetLevel(9);

                    // When no files or folders are found, ProcessNextFile is not called and retVal
                    // stays false, so the empty archive is deleted below.
                    if (ar.Count > 0)
                    {
                        nFile = 0;

                        try
                        {
                            // ProcessNextFile goes through the files in the list one after
                            // another.
                            retVal = ProcessNextFile();   // start zipping
                        }
                        catch (System.Exception ex1)
                        {
                            if (App.DebugMode)
                            {
                                App.DebugMsg("СОБЫТИЕ №399:   " + ex1.Message);
                            }
                        }

                        // Hides the progress text that ProcessNextFile updates for each file.
                        App.InformHide();
                    }


                    // The flags are reset here as well because the copy-failure and error paths in
                    // ProcessNextFile return without resetting them.
                    BreakZipping = false;
                    isWork = false;

                    // closing files
                    oZipStream.Finish();
                    // ProcessNextFile has already closed the stream when it reaches the end or
                    // fails a copy, but not on its ZipError N2 path. An exception from finishing
                    // or closing here goes to the catch below, which only resets the flags.
                    oZipStream.Close();
                }
                catch { BreakZipping = false; isWork = false; }


            }
            catch { BreakZipping = false; isWork = false; }


            if (!retVal)
            {

                // Runs after a cancel, a copy failure or an empty list, so the archive from such a
                // run is removed.
                App.WaitForDeleteFile(outputZipFile);
            }

            return retVal;
        }

        /// <summary>
        /// Files come before subfolders in each folder, and the recursion goes depth first. A
        /// folder is added as "path/" only when no file has been found in it and it has no
        /// subfolders, so the archive can keep empty folders.
        /// </summary>
        private static ArrayList GenerateFileList(List<string> Pathes)
        {
            ArrayList fList = new ArrayList();

            try
            {
                // A null list throws into the outer catch and gives back an empty list.
                if (Pathes.Count == 0)
                    return fList;

                foreach (string Dir in Pathes)
                {
                    bool isEmpty = true;

                    try
                    {

                        if (Dir.Length == 0)
                            continue;

                        // A path that is a file is listed as it is. Anything else must be an
                        // existing folder, or it is skipped without a message.
                        if (App.SafeFileExists(Dir))
                        {
                            fList.Add(Dir);
                            isEmpty = false;
                        }
                        else
                        {
                            if (!Directory.Exists(Dir)) continue;
                            // Directory.GetFiles lists only this folder's own files. Subfolders
                            // are reached by the recursion below.
                            foreach (string file in Directory.GetFiles(Dir))  // add files
                            {
                                try
                                {
                                    fList.Add(file);
                                    isEmpty = false;
                                }
                                catch(Exception ex10)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №400:   " + ex10.Message);
                                    }
                                }
                            }

                            // Example: an empty folder C:\A\E yields the single item "C:\A\E/",
                            // which ProcessNextFile turns into a directory entry. A folder that
                            // holds only subfolders gets no item of its own.
                            if( isEmpty && 
                                Directory.GetDirectories(Dir).Length == 0)  // add empty folders
                                fList.Add(Dir + "/");

                            foreach (string folder in Directory.GetDirectories(Dir))  // recursion till the end
                            {
                                try
                                {
                                    // Recursing through a one-item list applies the same checks to
                                    // each subfolder, and that call's own handlers log its errors.
                                    List<string> d1 = new List<string>();
                                    d1.Add(folder);
                                    foreach (object ofile in GenerateFileList(d1))
                                    {
                                        fList.Add(ofile);
                                    }
                                }
                                catch(Exception ex20)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №401:   " + ex20.Message);
                                    }
                                }
                            }

                        }
                    }
                    catch(Exception ex30)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №402:   " + ex30.Message);
                        }
                    }
                }
            }

            catch(Exception ex40)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №403:   " + ex40.Message);
                }
            }

            // After an exception, the paths gathered so far are still returned.
            return fList;
        }

        /// <summary>
        /// Archives entry number nFile, counted from 1, and then each entry after it in turn.
        /// Returns true when it runs past the last entry, and false on cancel or on a
        /// copy failure.
        /// </summary>
        public static bool ProcessNextFile()
        {
        // This label and the goto at the end form the loop. Every exit is a return inside the
        // body, and an exception caught by the outermost handler moves on to the next item because
        // nFile has already been advanced.
        NextFile:
            try
            {
                // Created fresh on each pass, so a pass that reaches the end of the list without a
                // cancel returns true.
                bool retVal = true;

                // App.InfoClicked is checked once per item, so a cancel request takes effect only
                // between files.
                if (App.InfoClicked)
                {
                    App.InfoClicked = false;

                    if(App.ConfirmDialogue("Вы уверены?", "Вы хотите прервать процесс?"))
                    {
                        retVal = false;
                        BreakZipping = true;
                    }

                }

                App.InfoClicked = false;

                int nFile2 = 0;
                nFile++;

                // Example: with 3 items, the passes with nFile 1 to 3 archive them, and the pass
                // with nFile 4 closes the stream and returns true. After a confirmed cancel, the
                // same pass returns false, because nFile is still advanced but BreakZipping is
                // already set.
                if (BreakZipping || nFile>ar.Count)
                {
                    // closing files
                    try
                    {
                        oZipStream.Finish();
                        oZipStream.Close();
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №404:   " + ex.Message);
                        }
                    }

                    isWork = false;
                    BreakZipping = false;
                    return retVal;
                }

                string zfile = "";
            
                // The list is walked to reach the nFile-th item; this makes the whole run
                // quadratic in the number of files.
                foreach (string zfile2 in ar)
                {
                    try
                    {
                        nFile2++;
                        zfile = zfile2;
                        if (nFile2 == nFile)
                            break;
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №405:   " + ex.Message);
                        }
                    }
                }

                try
                {
                    if (zfile.Length > 0)
                    {
                        App.Inform("Идёт обработка файлов:", App.ExtractFileName(zfile));

                        if (InputPathes != null && InputPathes.Count > 0)
                        {
                            //
                            // find the deleted part from zfile
                            //

                            int deletedPart = 0;
                            foreach (string srcPath2 in InputPathes)
                            {
                                try
                                {
                                    if (!Directory.Exists(srcPath2)) continue;
                                    if (zfile.ToLower().IndexOf(srcPath2.ToLower()) >= 0)
                                    {
                                        // Example: input C:\Data\Photos and file
                                        // C:\Data\Photos\a.jpg give the parent C:\Data, which is 7
                                        // characters, leaving \Photos\a.jpg. The input folder's
                                        // own name becomes the top level in the archive.
                                        deletedPart = Directory.GetParent(srcPath2).ToString().Length;
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №406:   " + ex.Message);
                                    }
                                }
                            }


                            // No folder matched, as for a file given directly, so the file's own
                            // folder is cut: C:\Docs\r.txt leaves \r.txt, and the file sits at the
                            // top level of the archive.
                            if (deletedPart == 0)
                            {
                                int dp2 = new DirectoryInfo(Path.GetDirectoryName(zfile)).ToString().Length;
                                if (dp2 >= 0) deletedPart = dp2;
                            }

                            string qName = App.RemoveSlashes(App.RemoveSpaces(zfile.Remove(0, deletedPart)));

                            //
                            // make an entry for zfile
                            //

                            if (!zfile.EndsWith("/"))
                            {
                                // PutNextEntry comes before the source is opened. If File.OpenRead
                                // throws, the outer handler reports ZipError N2 and the pass
                                // returns false.
                                ZipEntry zfileEntry = new ZipEntry(qName);
                                oZipStream.PutNextEntry(zfileEntry);
                                FileStream fileStreamIn = File.OpenRead(zfile);
                                
                                /*
                                * THIS IS THE BEST PART...if the file .. can be opened!!! It blocks everything
                                * and does not allow to show any progress window, 
                                * so let it progress by system resources, 
                                * even if it hangs for atleast 1 minute(
                                */
                                try { System.Windows.Forms.Application.DoEvents(); } catch { };
                                try
                                {
                                    byte[] dataBuffer = new byte[4096 * 1];
                                    StreamUtils.Copy(fileStreamIn, oZipStream, dataBuffer);
                                    oZipStream.CloseEntry();
                                    fileStreamIn.Close();
                                }
                                catch (Exception ex_copy)
                                {
                                    // On a copy error, the input file and the whole archive stream
                                    // are closed before the warning. False then goes back to
                                    // ZipFiles, which deletes the partial archive.
                                    try
                                    {
                                        App.InformHide();
                                        try
                                        {
                                            fileStreamIn.Close();
                                            oZipStream.CloseEntry();
                                            oZipStream.Close();
                                        }
                                        catch { }

                                        App.WarningDialogue("ZipError N1: " + ex_copy.Message.Replace(" диске.", " диске " + ZIPDRIVE));
                                        return false;
                                    }
                                    catch (Exception ex10)
                                    {
                                        if (App.DebugMode)
                                        {
                                            App.DebugMsg("СОБЫТИЕ №407:   " + ex10.Message);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A listed folder item ends in "/". The entry name is made to end
                                // in "/" as well, and no data is written for it.
                                ZipEntry zdirEntry = new ZipEntry(qName.EndsWith("/") ? qName : qName + "/");
                                oZipStream.PutNextEntry(zdirEntry);
                                oZipStream.CloseEntry();
                            }
                        }
                    }
                }
                catch (Exception ex_all)
                {
                    // If showing the warning throws as well, the error is only logged, and the
                    // goto moves on to the next item.
                    try
                    {
                        App.InformHide();
                        App.WarningDialogue("ZipError N2: " + ex_all.Message.Replace(" диске.", " диске " + ZIPDRIVE));
                        return false;
                    }
                    catch (Exception ex)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №464:   " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex1)
            {

                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №408:   " + ex1.Message);
                }
            }

            goto NextFile;
        }

        /// <summary>
        /// Builds the folder's full path with exactly one trailing backslash and tests, ignoring
        /// case, whether the full form of path starts with it. Example: folder C:\Out and path
        /// C:\Out\..\x.txt give C:\x.txt, which is not under C:\Out\, so the result is false. The
        /// trailing separator also keeps C:\Out2\a from matching.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder + "\\");
            if (!root.EndsWith("\\")) root += "\\";
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lets callers check before starting a zip. It only reads isWork and changes nothing.
        /// </summary>
        public static bool ZipReady(bool ShowWarningMessage)
        {
            if (isWork)
            {
                if (ShowWarningMessage)
                    App.InformDialogue("Внимание!", "Дождитесь завершения предыдущего процесса архивации, а затем повторите команду!", 60);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows something only for a successful run with ShowInfoMessages set, so the calls that
        /// pass false on error paths show nothing. With more than one written file it offers to
        /// open the folder. With one file that still exists it offers to open that file. With none,
        /// or one that has since disappeared, it opens the folder and says the archive held no
        /// files.
        /// </summary>
        public static void UnZipFinish(IntPtr HostedWindow, bool UnZipResult, string outputFolder, bool ShowInfoMessages)
        {
            if (UnZipResult & ShowInfoMessages)
            {
                if (UnzipFiles.Count > 1 ||
                    (UnzipFiles.Count == 1 && App.SafeFileExists(UnzipFiles[0])))
                {
                    if (UnzipFiles.Count > 1)
                    {
                        if (App.ConfirmDialogue("Выполнено", "Архив успешно распакован!\r\nОткрыть каталог с извлеченными файлами?"))
                        {
                            App.RunFile(HostedWindow, outputFolder);
                        }
                    }
                    else
                        if (App.ConfirmDialogue("Выполнено", "Архив успешно распакован!\r\nОткрыть извлеченный файл\r\n\"" + App.ExtractFileName(UnzipFiles[0]) + "\"?"))
                        {
                            App.RunFile(HostedWindow, UnzipFiles[0]);
                        }
                }
                else
                {
                    App.RunFile(HostedWindow, outputFolder);
                    App.InformDialogue("Выполнено", "Архив не содержит файлов!", 60);
                }
            }
        }

        /// <summary>
        /// Returns false with a warning on most failures, and false with no warning when the user
        /// cancels the password dialog. Returns true once every entry has been handled, even if
        /// locked files were skipped.
        /// </summary>
        public static bool UnZipFiles(IntPtr HostedWindow, string archiveFilenameIn, string password, string outputFolder, bool deleteZipFile, bool ShowWarningMessages)
        {
            // Cleared first because UnZipFinish judges the result by this shared list.
            UnzipFiles.Clear();
            ZipFile zf = null;
            try
            {
                zf = new ZipFile(File.OpenRead(archiveFilenameIn));

                // Runs once, or starts again from the first entry after a password has been typed
                // for an encrypted entry.
                while (true)
                {
                    // Set on every round so that a password typed in the dialog applies when the
                    // entries are read again.
                    if (password != null && password != string.Empty)
                    {
                        zf.Password = password;
                    }

                    bool redoUnzip = false;
                    // Counts every entry, folders included, for the progress line that shows it
                    // against zf.Count.
                    int i = 0;
                    foreach (ZipEntry zipEntry in zf)
                    {
                        i++;
                        // Only a null password brings up the prompt, so after one password is
                        // typed no further prompt appears. An empty string neither prompts nor is
                        // set on zf.
                        if (zipEntry.IsCrypted && password == null)
                        {
                            // Prompt the user to type in the password. Save it in a
                            // variable for future use.

                            try
                            {
                                dlgInput pswDialog = new dlgInput();

                                pswDialog.Title = "Архив защищён паролем";
                                pswDialog.Message.Text = "Введите пароль для извлечения из архива:";
                                pswDialog.InputText.Visibility = Visibility.Collapsed;
                                pswDialog.InputVoice.Visibility = Visibility.Collapsed;
                                pswDialog.InputPassword.Visibility = Visibility.Visible;

                                App.PlaySound("dialogue");
                                App.canTopInfo = false;

                                //                        INPUT DIALOGUE

                                bool? dialogResult = pswDialog.ShowDialog();
                                App.canTopInfo = true;

                                // A confirmed dialog stores the password, leaves the foreach and
                                // makes the while loop read the entries again with it.
                                if (true == dialogResult)
                                {
                                    password = pswDialog.InputPassword.Password;

                                    try { pswDialog.Close(); }
                                    catch (Exception ex10)
                                    {
                                        if (App.DebugMode)
                                        {
                                            App.DebugMsg("СОБЫТИЕ №409:   " + ex10.Message);
                                        }
                                    }

                                    redoUnzip = true;
                                    break;
                                }

                                // Any other dialog result counts as a cancel: the archive is
                                // closed and false is returned with no warning.
                                UnZipFinish(HostedWindow, false, outputFolder, ShowWarningMessages);

                                App.InformHide();

                                try { pswDialog.Close(); }
                                catch (Exception ex20)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №410:   " + ex20.Message);
                                    }
                                }

                                if (zf != null)
                                {
                                    try
                                    {
                                        zf.IsStreamOwner = true;
                                        zf.Close();
                                    }
                                    catch (Exception ex30)
                                    {
                                        if (App.DebugMode)
                                        {
                                            App.DebugMsg("СОБЫТИЕ №411:   " + ex30.Message);
                                        }
                                    }
                                }
                                App.InformHide();
                                return false;
                            }
                            catch (Exception ex_All)
                            {
                                App.WarningDialogue("ZipError N3: " + ex_All.Message.Replace(" диске.", " диске " + Path.GetPathRoot(outputFolder)));

                                UnZipFinish(HostedWindow, false, outputFolder, ShowWarningMessages);

                                App.InformHide();
                                if (zf != null)
                                {
                                    try
                                    {
                                        zf.IsStreamOwner = true;
                                        zf.Close();
                                    }
                                    catch (Exception exx)
                                    {
                                        if (App.DebugMode)
                                        {
                                            App.DebugMsg("СОБЫТИЕ №412:   " + exx.Message);
                                        }
                                    }
                                }
                                return false;
                            }
                        }

                        // Folder entries are skipped. Folders are created from the paths of the
                        // files inside them.
                        if (zipEntry.IsFile)
                        {
                            string target = outputFolder;
                            // An entry whose name ends in a separator gives an empty file name
                            // here and is skipped.
                            string target2 = Path.GetFileName(zipEntry.Name);
                            if (target != "") Directory.CreateDirectory(target);
                            if (target2 != string.Empty)
                            {
                                App.Inform("Идёт распаковка файлов:", App.ExtractFileName(target2) + "\r\n\r\n(" + i.ToString() + " из " + zf.Count + ")");

                                string sDiskPath =
                                    target +
                                    "\\" +
                                    zipEntry.Name;
                                // Example: outputFolder D:\X\ and entry sub/f.txt give
                                // D:\X\\sub/f.txt. Turning slashes into backslashes gives
                                // D:\X\\sub\f.txt, and collapsing the doubled backslash gives
                                // D:\X\sub\f.txt. A single space right after a backslash is also
                                // dropped.
                                sDiskPath = sDiskPath.Replace("\\ ", "\\").Replace("/", "\\").Replace("\\\\", "\\");

                                // Entries whose path would land outside the output folder, such as
                                // through .. parts, are skipped without a message.
                                if (!IsInsideFolder(target, sDiskPath))
                                    continue;

                                string sDiskPath0 = App.RemoveEndLineBreaks(sDiskPath);

                                try
                                {
                                    // When the path does not end in a separator, its parent folder
                                    // is created. If the path then equals that folder, ignoring
                                    // case and spaces, there is nothing to write and the entry is
                                    // skipped. An error here, such as Substring on an empty path,
                                    // is only logged, and the copy is still tried.
                                    if (sDiskPath0.Substring(sDiskPath0.Length - 1, 1) != "\\" &&
                                        sDiskPath0.Substring(sDiskPath0.Length - 1, 1) != "/")
                                        sDiskPath0 = Path.GetDirectoryName(sDiskPath);

                                    if (!Directory.Exists(sDiskPath0))
                                        Directory.CreateDirectory(sDiskPath0);

                                    if (sDiskPath.ToLower().Replace(" ", "") == sDiskPath0.ToLower().Replace(" ", ""))
                                        continue;
                                }
                                catch (Exception ex10)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №414:   " + ex10.Message);
                                    }
                                }

                                /*
                                 * THIS IS THE BEST PART...if the file .. can be created!!! It blocks everything
                                 * and does not allow to show any progress window, 
                                 * so let it progress by system resources, 
                                 * even if it hangs for atleast 1 minute(
                                 */
                                try { System.Windows.Forms.Application.DoEvents(); } catch { };
                                try
                                {
                                    byte[] dataBuffer = new byte[4096 * 1];
                                    // Both streams are disposed before the path is recorded, so
                                    // UnzipFiles lists only files whose copy finished without an
                                    // exception.
                                    using (Stream zipStream = zf.GetInputStream(zipEntry))
                                    using (FileStream fs = File.Create(sDiskPath))
                                    {
                                        StreamUtils.Copy(zipStream, fs, dataBuffer);
                                    }
                                    UnzipFiles.Add(sDiskPath);
                                }
                                catch (Exception ex_copy)
                                {
                                    // Matched against English message text or the sharing-violation
                                    // error code: a file locked by another process is skipped, and
                                    // the unpack goes on.
                                    if (ex_copy.Message.IndexOf("because it is being used by another process") < 0 &&
                                        (System.Runtime.InteropServices.Marshal.GetHRForException(ex_copy) & 0xFFFF) != 32)
                                    {
                                        // Any other copy error ends the run. The archive is
                                        // closed, and the message is shown with "Invalid password"
                                        // replaced by a localized line and the drive root added.
                                        try { UnZipFinish(HostedWindow, false, outputFolder, ShowWarningMessages); } catch { }

                                        App.InformHide();
                                        App.WarningDialogue(ex_copy.Message.Replace("Invalid password", "Пароль к архиву указан неверно!").Replace(" диске.", " диске "+Path.GetPathRoot(outputFolder)));

                                        if (zf != null)
                                        {
                                            try
                                            {
                                                zf.IsStreamOwner = true;
                                                zf.Close();
                                            }
                                            catch (Exception ex30)
                                            {
                                                if (App.DebugMode)
                                                {
                                                    App.DebugMsg("СОБЫТИЕ №415:   " + ex30.Message);
                                                }
                                            }
                                        }
                                        return false;
                                    }
                                }

                            }
                        }
                    }

                    if (redoUnzip)
                        continue;

                    break;
                }
            }
            catch (Exception exAll2)
            {
                // Catches failures outside the per-entry handlers, such as an archive that cannot
                // be opened.
                App.WarningDialogue("ZipError N5: " + exAll2.Message.Replace(" диске.", " диске " + Path.GetPathRoot(outputFolder)));

                UnZipFinish(HostedWindow, false, outputFolder, ShowWarningMessages);

                App.InformHide();
                if (zf != null)
                {
                    try
                    {
                        zf.IsStreamOwner = true;
                        zf.Close();
                    }
                    catch (Exception ex30)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №416:   " + ex30.Message);
                        }
                    }
                }
                return false;
            }

            if (zf != null)
            {
                try
                {
                    zf.IsStreamOwner = true;
                    zf.Close();
                }
                catch (Exception ex30)
                {
                    if (App.DebugMode)
                    {
                        App.DebugMsg("СОБЫТИЕ №417:   " + ex30.Message);
                    }
                }
            }

            // The archive is deleted only after every entry has been processed without an
            // early return, and after it has been closed.
            if (deleteZipFile)
                App.WaitForDeleteFile(archiveFilenameIn);

            // Shows the result dialog from UnzipFiles before the progress text is hidden.
            UnZipFinish(HostedWindow, true, outputFolder, ShowWarningMessages);
            App.InformHide();
            
            
            return true;
        }
    }
}
