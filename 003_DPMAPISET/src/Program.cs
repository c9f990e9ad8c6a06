/*
 * Switches the default mail client between DioPost and a previously saved client by editing the
 * registry, driven by one command-line argument. The argument's first character picks the mode
 * ('0' restores, anything else installs DioPost), and the rest is the path of an XML config
 * holding the prior client's values. SetDefaultMailClient returns a numeric code and advances the
 * static step counter at each stage, and Main turns the code, the step and the chosen client name
 * into a message box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Linq;
using System.Xml.XPath;

namespace DP_MAPI_SET
{
	class Program
	{
		/// <summary>
		/// Set by SetDefaultMailClient to the client name it writes; Main uses it to choose the
		/// message.
		/// </summary>
		static string MailtoClient			= "";
		static bool mailto				= true;
		/// <summary>
		/// Counts the stages reached so an error message can show where a failure happened.
		/// </summary>
		static int step					= 0;

		static void Main(string[] args)
		{
			int res = SetDefaultMailClient(args);
			// In restore mode an empty OldClient still counts as success, but with a generic
			// message.
			if(res == 0)
			{
				if(MailtoClient != null && MailtoClient.Length > 0)
				{
					App.Msg(MailtoClient + " успешно назначен\r\nпочтовым клиентом по умолчанию!", MessageBoxIcon.Information);
				}
				else if(mailto)
				{
					App.Msg("Назначение почтового клиента по умолчанию отклонено!\r\nКод возврата: " + res.ToString(), MessageBoxIcon.Error);
				}
				else
				{
					App.Msg("Почтовый клиент по умолчанию успешно назначен!", MessageBoxIcon.Information);
				}
			}
			else if(res != 3 || step != 2)
			{
				App.Msg("Назначение почтового клиента по умолчанию отклонено!\r\nКод возврата: " + res.ToString() + ":" + step.ToString(), MessageBoxIcon.Error);
			}
		}

		static int SetDefaultMailClient(string[] args)
		{
			try
			{
				step++;
				if(args.Count() == 0)
				{
					return 2;
				}

				step++;
				if(!App.IsRunningAsLocalAdmin())
				{
					App.Msg("Для назначения почтового клиента по умолчанию требуются права администратора!\r\nДля этого закройте DioPost и в контекстоном меню ярлыка выберите 'Запуск от имени администратора' (Run as administrator)!", MessageBoxIcon.Warning);
					return 3;
				}

				step++;
				// The argument needs a mode character plus a path; for example "1C:\cfg.xml" gives
				// install mode and the path "C:\cfg.xml".
				if(args[0].Length <= 2)
				{
					return 10;
				}

				step++;
				mailto = args[0].Substring(0, 1) != "0";
				step++;
				string config_file = args[0].Substring(1);
				step++;
				if(!File.Exists(config_file))
				{
					return 4;
				}

				step++;
				// The quoted executable path followed by %1 is the mailto command DioPost
				// registers; every comparison with it ignores case.
				string mailto_cmd			= "\"" + App.AppExe + "\" %1";
				string OldClient			= "";
				string OldClient_Mailto			= "";
				string OldClient_MailtoID		= "";
				step++;
				XDocument config			= null;
				bool wconf				= true;
				
				step++;
				// Each Profile overwrites the three values, so the last one wins; a load failure
				// or a missing element clears wconf, which blocks saving the config later.
				try
				{
					config = XDocument.Load(config_file);
					foreach(var el in from c in config.Elements("Config").Elements("Profile") select c)
					{
						OldClient = el.Element("OldClient").Value;
						OldClient_Mailto = el.Element("OldClient_Mailto").Value;
						OldClient_MailtoID = el.Element("OldClient_MailtoID").Value;
					}
				}
				catch
				{
					wconf = false;
				}
				
				step++;
				RegistryKey keyTypeMailto1		= null;
				RegistryKey keyTypeMailto2		= null;
				RegistryKey keyTypeMailCl		= null;
				RegistryKey keyTypeMailCl2		= null;

				step++;
				try
				{
					string OldValue = "";
					// CreateSubKey opens or creates a writable key; in install mode a default
					// value other than DioPost replaces OldClient, so the prior client is
					// remembered.
					keyTypeMailCl = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Clients\Mail");
					if(mailto && keyTypeMailCl != null)
					{
						OldValue = (string)keyTypeMailCl.GetValue("");
						if(OldValue != null && OldValue.Length > 0 && OldValue.ToLower() != App.AppName.ToLower())
						{
							OldClient = OldValue;
						}
					}
				}
				catch
				{
					keyTypeMailCl = null;
				}
				
				step++;
				try
				{
					keyTypeMailCl2 = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Clients\Mail\" + App.AppName);
					if(keyTypeMailCl2 != null)
					{
						keyTypeMailCl2.SetValue("", App.AppName);
						keyTypeMailCl2.SetValue("DLLPath", App.DP_Mapi_File);
					}
				}
				catch
				{
					keyTypeMailCl2 = null;
				}

				step++;
				try
				{
					keyTypeMailto1 = Registry.ClassesRoot.CreateSubKey(@"mailto\shell\open\command");
				}
				catch
				{
					keyTypeMailto1 = null;
				}

				step++;
				try
				{
					keyTypeMailto2 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice");
				}
				catch
				{
					keyTypeMailto2 = null;
				}

				step++;
				try
				{
					string OldValue = "";
					if(mailto && keyTypeMailto1 != null)
					{
						OldValue = (string)keyTypeMailto1.GetValue("");
						// The current mailto command is kept only when it is not already DioPost's
						// command.
						if(OldValue != null && OldValue.Length > 0 && OldValue.ToLower() != mailto_cmd.ToLower())
						{
							OldClient_Mailto = OldValue;
						}
					}
				}
				catch
				{
				}

				step++;
				try
				{
					string OldValue = "";
					if(mailto && keyTypeMailto2 != null)
					{
						OldValue = (string)keyTypeMailto2.GetValue("Progid");
						if(OldValue != null && OldValue.Length > 0)
						{
							OldClient_MailtoID = OldValue;
						}
					}
				}
				catch
				{
				}

				step++;
				// Any key that failed to open returns 5 before the default client or mailto values
				// change.
				if(keyTypeMailto1 == null || keyTypeMailto2 == null || keyTypeMailCl == null || keyTypeMailCl2 == null)
				{
					return 5;
				}

				step++;
				bool NowSetting = false;
				String currentMailtoCmd = (string)keyTypeMailto1.GetValue("");
				if(currentMailtoCmd == null)
				{
					currentMailtoCmd = "";
				}
				step++;
				if(currentMailtoCmd.Length > 0)
				{
					string currentClient = "";
					if(keyTypeMailCl != null)
					{
						try
						{
							currentClient = (string)keyTypeMailCl.GetValue("");
							if(currentClient == null)
							{
								currentClient = "";
							}
						}
						catch
						{
						}
					}
					step++;
					// True only when both the default client and the mailto command already point
					// to DioPost; install mode then returns 0 without writing.
					NowSetting = currentClient.ToLower() == App.AppName.ToLower() && currentMailtoCmd.ToLower() == mailto_cmd.ToLower();
				}

				step++;
				if(mailto)
				{
					MailtoClient = App.AppName;
					if(NowSetting)
					{
						return 0;
					}
				}
				else
				{
					// Restore mode skips the registry reads, so these values come only from the
					// config and may be empty.
					MailtoClient = OldClient;
				}

				step++;
				keyTypeMailCl.SetValue("", MailtoClient);

				step++;
				if(mailto)
				{
					try
					{
						keyTypeMailto1.SetValue("", mailto_cmd);
					}
					catch
					{
						return 6;
					}
					try
					{
						// Install mode blanks the per-user Progid.
						keyTypeMailto2.SetValue("Progid", "");
					}
					catch
					{
						return 7;
					}
				}
				else
				{
					try
					{
						keyTypeMailto1.SetValue("", OldClient_Mailto);
					}
					catch
					{
						return 8;
					}
					try
					{
						keyTypeMailto2.SetValue("Progid", OldClient_MailtoID);
					}
					catch
					{
						return 9;
					}
				}

				step++;
				// Saves only in install mode, when the config loaded and the captured values are
				// not DioPost's own name or command and the Progid is not blank, so DioPost is
				// never stored as the old client.
				if(mailto && wconf == true && config != null && OldClient.ToLower() != App.AppName.ToLower() && OldClient_Mailto.ToLower() != mailto_cmd.ToLower() && OldClient_MailtoID.Replace(" ", "").Length > 0)
				{
					step++;
					try
					{
						foreach(var el in from c in config.Elements("Config").Elements("Profile") select c)
						{
							el.Element("OldClient").Value = OldClient;
							el.Element("OldClient_Mailto").Value = OldClient_Mailto;
							el.Element("OldClient_MailtoID").Value = OldClient_MailtoID;
						}
						// Save failures are ignored, and the registry changes stay in place.
						config.Save(config_file);
					}
					catch
					{
					}
				}

				step++;
				return 0;
			}
			catch(Exception exc)
			{
				// Any other exception is shown in full, and the method returns 1.
				App.Msg(exc.ToString(), MessageBoxIcon.Error);
			}
			return 1;
		}
	}
}
