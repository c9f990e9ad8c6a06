/*
 * Zips files and folders filtered by a file-name mask, with optional encryption of the entry
 * names, and unpacks such an archive; the class keeps no state between calls. ZipFiles lists the
 * matching paths with GenerateFileList, cuts each path to an entry name as DioZip does, encrypts
 * that name with CryptString under pswFileNames when one is given, and writes every file into one
 * stream. UnZipFiles reverses the name encryption and writes the files under the output folder. An
 * error on a single file or entry skips it and the run goes on, and no prompts or warnings are
 * shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using DP_Archive.Zip;
using DP_Archive.Core;

namespace PridaTix
{
    public class DioZip2
    {
        /// <summary>
        /// Returns nothing: a failure to create or close the archive is swallowed, and a file that
        /// fails is only logged in debug mode. Items ending in "/" from GenerateFileList produce no
        /// entry here, so empty folders are not stored.
        /// </summary>
        public void ZipFiles(List<string> InputPathes, string zattmask, string outputZipFile, string pswZipFile, string pswFileNames)
        {
            try
            {
                try
                {
                    ArrayList arZIP = GenerateFileList(InputPathes, zattmask);   // generate file list

                    ZipOutputStream oZipStreamZIP = new ZipOutputStream(File.Create(outputZipFile));   // create zip stream

                    if (pswZipFile != null &&
                        pswZipFile != string.Empty &&
                        pswZipFile != "")
                    {
                        oZipStreamZIP.Password = pswZipFile;
                    }
                    oZipStreamZIP.SetLevel(9);

                    if (arZIP.Count > 0)
                    {
                        foreach (string zfileZIP in arZIP)
                        {
                            try
                            {
                                if (zfileZIP.Length > 0)
                                {
                                    // Same rule as DioZip.ProcessNextFile: cut the parent path
                                    // length of the first existing input folder found in the file
                                    // path, or else the file's own folder.
                                    int deletedPart = 0;

                                    #region "SELECT DELETED PART"

                                    //
                                    // определение удаляемой части файла zfile
                                    //

                                    foreach (string srcPath2 in InputPathes)
                                    {
                                        try
                                        {
                                            if (!Directory.Exists(srcPath2)) continue;

                                            if (zfileZIP.ToLower().IndexOf(srcPath2.ToLower()) >= 0)
                                            {
                                                deletedPart = Directory.GetParent(srcPath2).ToString().Length;
                                                break;
                                            }
                                        }
                                        catch (Exception ex10)
                                        {
                                            if (App.DebugMode)
                                            {
                                                App.DebugMsg("СОБЫТИЕ №418:   " + ex10.Message);
                                            }
                                        }
                                    }


                                    if (deletedPart == 0)
                                    {
                                        int dp2 = new DirectoryInfo(Path.GetDirectoryName(zfileZIP)).ToString().Length;
                                        if (dp2 >= 0) deletedPart = dp2;
                                    }

                                    string qName = App.RemoveSlashes(App.RemoveSpaces(zfileZIP.Remove(0, deletedPart)));

                                    // The name gets a leading space before encryption, and
                                    // UnZipFiles drops a leading space after decrypting, so the
                                    // two methods must keep this pairing.
                                    if (pswFileNames.Length > 0)
                                    {
                                        qName = CryptString.Encrypt(" " + qName, pswFileNames);
                                    }


                                    #endregion

                                    #region "MAKE AN ENTRY FOR ZFILE"

                                    //
                                    // формирование наименования потока Zip для файла zfile;
                                    // начало чтения этого файла, отправка в буфер
                                    //

                                    if (!zfileZIP.EndsWith("/"))
                                    {
                                        ZipEntry zfileEntryZIP = new ZipEntry(qName);
                                        oZipStreamZIP.PutNextEntry(zfileEntryZIP);
                                        using (FileStream fileStreamInZIP = File.OpenRead(zfileZIP))
                                        {
                                            byte[] dataBufferZIP = new byte[4096 * 1];
                                            StreamUtils.Copy(fileStreamInZIP, oZipStreamZIP, dataBufferZIP);
                                            oZipStreamZIP.CloseEntry();
                                            fileStreamInZIP.Close();
                                        }
                                    }

                                    #endregion

                                }
                            }
                            catch(Exception ex_in)
                            { 
                                if (App.DebugMode)
                                {
                                    App.DebugMsg("СОБЫТИЕ №419:   " + ex_in.Message);
                                }
                            }
                        }
                    }

                    // закрытие zip-архива

                    try
                    {
                        oZipStreamZIP.Finish();
                        oZipStreamZIP.Close();
                        oZipStreamZIP.Dispose();
                    }
                    catch { }
                }
                catch { }
            }
            catch { }
        }
        
        /// <summary>
        /// Same walk as DioZip.GenerateFileList, but a file is listed only when App.isFileMask
        /// accepts it against zattmask. A file that does not match still marks its folder as not
        /// empty, so a folder holding only non-matching files yields neither files nor a "/" item.
        /// </summary>
        private ArrayList GenerateFileList(List<string> Pathes, string zattmask)
        {
            ArrayList fList = new ArrayList();

            try
            {
                if (Pathes.Count == 0)
                    return fList;

                foreach (string Dir in Pathes)
                {
                    bool isEmpty = true;

                    try
                    {

                        if (Dir.Length == 0)
                            continue;

                        if (App.SafeFileExists(Dir))
                        {
                            if (App.isFileMask(Dir, zattmask))
                                fList.Add(Dir);

                            isEmpty = false;
                        }
                        else
                        {
                            if (!Directory.Exists(Dir)) continue;

                            foreach (string file in Directory.GetFiles(Dir))  // add files
                            {
                                try
                                {
                                    if (App.isFileMask(file, zattmask))
                                        fList.Add(file);

                                    isEmpty = false;
                                }
                                catch (Exception ex10)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №420:   " + ex10.Message);
                                    }
                                }
                            }

                            if (isEmpty &&
                                Directory.GetDirectories(Dir).Length == 0)  // add empty folders
                                fList.Add(Dir + "/");

                            foreach (string folder in Directory.GetDirectories(Dir))  // recursion till the end
                            {
                                try
                                {
                                    List<string> d1 = new List<string>();
                                    d1.Add(folder);
                                    foreach (object ofile in GenerateFileList(d1, zattmask))
                                    {
                                        fList.Add(ofile);
                                    }
                                }
                                catch (Exception ex20)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №421:   " + ex20.Message);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex30)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №422:   " + ex30.Message);
                        }
                    }
                }
            }

            catch (Exception ex40)
            {
                if (App.DebugMode)
                {
                    App.DebugMsg("СОБЫТИЕ №423:   " + ex40.Message);
                }
            }

            return fList;
        }

        /// <summary>
        /// Same check as DioZip.IsInsideFolder: true only when the full path lies under the folder
        /// plus a trailing backslash, compared without regard to case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder + "\\");
            if (!root.EndsWith("\\")) root += "\\";
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Never prompts. Returns false when the archive cannot be opened or when an encrypted
        /// entry is met while pswZipFile is null. Otherwise returns true, even if some entries were
        /// skipped.
        /// </summary>
        public bool UnZipFiles(string archiveFilenameIn, string pswZipFile, string pswFileNames, string outputFolder, bool deleteZipFile)
        {
            ZipFile zf = null;

            try
            {
                zf = new ZipFile(File.OpenRead(archiveFilenameIn));

                if (pswZipFile != null && 
                    pswZipFile != string.Empty && 
                    pswZipFile != "")
                {
                    zf.Password = pswZipFile;
                }

                foreach (ZipEntry zipEntry in zf)
                {
                    try
                    {
                        if (!zipEntry.IsFile)
                        {
                            continue;
                        }

                        // Only a null password stops the run here. An empty string passes this
                        // check but was not set on zf above.
                        if (zipEntry.IsCrypted && pswZipFile==null)
                        {
                            if (zf != null)
                            {
                                try
                                {
                                    zf.IsStreamOwner = true;
                                    zf.Close();
                                }
                                catch(Exception ex_b)
                                {
                                    if (App.DebugMode)
                                    {
                                        App.DebugMsg("СОБЫТИЕ №424:   " + ex_b.Message);
                                    }
                                }
                            }
                            return false;
                        }

                        string target = outputFolder;
                        string target2 = Path.GetFileName(zipEntry.Name);
                        // Unlike DioZip, the output folder is created only when it is missing.
                        if (target != "" && !Directory.Exists(target)) Directory.CreateDirectory(target);
                        if (target2 != string.Empty)
                        {
                            string entryFileName_crypt = zipEntry.Name;

                            // With pswFileNames set, the name is decrypted and the space that
                            // ZipFiles put in front is removed. A decrypted name of one character
                            // keeps its space.
                            if (pswFileNames.Length > 0)
                            {
                                entryFileName_crypt = CryptString.Decrypt(entryFileName_crypt, pswFileNames);

                                if (entryFileName_crypt.Length > 1)
                                {
                                    if (entryFileName_crypt.Substring(0, 1) == " ")
                                    {
                                        entryFileName_crypt = entryFileName_crypt.Substring(1, entryFileName_crypt.Length-1);
                                    }
                                }
                            }


                            string sDiskPath =
                                target +
                                "\\" +
                                entryFileName_crypt;
                            
                            // Normalized as in DioZip: a space right after a backslash is dropped,
                            // slashes become backslashes and doubled backslashes are collapsed.
                            sDiskPath = sDiskPath.Replace("\\ ", "\\").Replace("/", "\\").Replace("\\\\", "\\");

                            // Checked after decryption, so a decrypted name that leads outside
                            // outputFolder is skipped.
                            if (!IsInsideFolder(target, sDiskPath))
                                continue;

                            string sDiskPath0 = App.RemoveEndLineBreaks(sDiskPath);

                            // Creates the parent folder. A path that equals that folder, ignoring
                            // case and spaces, has nothing to write and is skipped.
                            try
                            {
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
                                    App.DebugMsg("СОБЫТИЕ №425:   " + ex10.Message);
                                }
                            }

                            // An error while reading or writing drops to the empty catch below,
                            // and only this entry is lost.
                            byte[] dataBuffer = new byte[4096 * 1];
                            using (Stream zipStream = zf.GetInputStream(zipEntry))
                            using (FileStream fs = File.Create(sDiskPath))
                            {
                                StreamUtils.Copy(zipStream, fs, dataBuffer);
                            }

                        }
                    }
                    catch { }
                }

                if (zf != null)
                {
                    try
                    {
                        zf.IsStreamOwner = true;
                        zf.Close();
                    }
                    catch(Exception ex_b)
                    {
                        if (App.DebugMode)
                        {
                            App.DebugMsg("СОБЫТИЕ №426:   " + ex_b.Message);
                        }
                    }
                }

                // Deleted only after the archive is closed and every entry has been tried.
                if (deleteZipFile)
                    App.WaitForDeleteFile(archiveFilenameIn);

                return true;
            }
            catch { }

            // Reached only when the archive could not be opened or an exception escaped outside
            // the per-entry handler.
            return false;
        }
    }
}
