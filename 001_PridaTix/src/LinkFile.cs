/*
 * Creates a Windows shortcut file by driving the WScript.Shell COM object through reflection. It
 * checks the arguments, handles an existing file and creates the folder. It then sets the target,
 * working folder and icon, saves, and releases the COM objects in finally.
 */
using System;
using System.IO;
using System.Reflection;

namespace PridaTix
{
    /// <summary>
    /// Writes a Windows shortcut (.lnk) through the WScript.Shell automation object, bound late
    /// so that no interop assembly is needed.
    /// </summary>
    public static class LinkFile
    {
        /// <summary>
        /// Creates (or with overwrite replaces) folder\linkName.lnk pointing at target. Errors are
        /// logged in debug mode only.
        /// </summary>
        public static void Update(string folder, string target, string linkName, bool overwrite)
        {
            // Declared outside try so that finally can release whatever was created, even when a
            // later step throws.
            object shell = null, link = null;
            try
            {
                if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(target) || string.IsNullOrEmpty(linkName)) return;
                string lnk = Path.Combine(folder, linkName + ".lnk");
                if (File.Exists(lnk))
                {
                    // An existing shortcut is kept untouched unless overwrite is set; with
                    // overwrite it is deleted before the new one is made.
                    if (!overwrite) return;
                    File.Delete(lnk);
                }
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                // Without a registered WScript.Shell, nothing is created and no error is raised.
                if (shellType == null) return;
                shell = Activator.CreateInstance(shellType);
                link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target });
                linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
                // ",0" selects the first icon stored in the target file.
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch (Exception ex)
            {
                if (App.DebugMode) App.DebugMsg("СОБЫТИЕ №2621:   " + ex.Message);
            }
            finally
            {
                if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
