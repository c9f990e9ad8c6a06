/*
 * Holds paths built from the folder of the running assembly, plus two helpers: a check for
 * administrator group membership and a message box wrapper that ignores display errors.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Xml.XPath;

namespace DP_MAPI_SET
{
	class App
	{
		public static string AppName		= "DioPost";
		/// <summary>
		/// AppPath ends in a backslash so AppExe and DP_Mapi_File can be built by plain
		/// concatenation.
		/// </summary>
		public static string AppPath		= Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
		public static string AppExe		= AppPath + "DioPost.exe";
		public static string DP_Mapi_File	= AppPath + "DP_Mapi.dll";

		/// <summary>
		/// Scans the current token's groups for the local Administrator account SID or the built-in
		/// Administrators group SID; no match, or any exception, gives false.
		/// </summary>
		public static bool IsRunningAsLocalAdmin()
		{
			try
			{
				foreach (IdentityReference g in WindowsIdentity.GetCurrent().Groups)
				{
					if (g.IsValidTargetType(typeof(SecurityIdentifier)))
					{
						SecurityIdentifier s = (SecurityIdentifier)g.Translate(typeof(SecurityIdentifier));
						if (s.IsWellKnown(WellKnownSidType.AccountAdministratorSid) || s.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
						{
							return true;
						}
					}
				}
			}
			catch
			{
			}
			return false;
		}

		public static void Msg(string msg)
		{
			Msg(msg, MessageBoxIcon.None);
		}

		public static void Msg(string msg, MessageBoxIcon kind)
		{
			try
			{
				MessageBox.Show(msg, AppName, MessageBoxButtons.OK, kind);
			}
			catch
			{
			}
		}

	}
}
