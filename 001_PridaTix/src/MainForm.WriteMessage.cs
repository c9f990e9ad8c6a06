/*
 * Opens a new-message editor window addressed to mailTo, picking the sender and signature first
 * and blocking input to this form while the window is built. Once the editor exists it signals
 * maileditor_StartWaitEvent, then shows and activates the window. Errors are reported only in
 * debug mode.
 */
using System;
using System.Threading;
using System.Windows;

namespace PridaTix
{
	/// <summary>
	/// Interaction logic for MainForm.xaml
	/// </summary>
	public partial class MainForm
	{
		#region Fields (4) 

		/// <summary>
		/// Starts unsignaled; each Set releases one waiting thread and then resets itself.
		/// </summary>
		AutoResetEvent maileditor_StartWaitEvent = new AutoResetEvent(false); 

		#endregion Fields 

		#region Methods (1) 

		// Public Methods (1) 

		public void WriteMessage( string mailTo, string mailFrom )
		{
		    try
			{
			    // Without the media editor the mode is forced to Simple, so the HTML signature
			    // branch is skipped.
			    if (!App.MediaEditor)
				{
			        App.MailEditor = "Simple";
				}
			    string fromName = mailFrom;
			    // An empty sender falls back to the mailbox name.
			    if (fromName.Length == 0)
			    {
			        fromName = App.myMailBoxName;
			    }

			    if (!MailBoxExists())
			    {
			        return;
			    }
            
			    string signature = App.getSignature(fromName);

			    IsHitTestVisible = false;
			    try
				{
			        string htmlSignature = "";
			        // In HTML mode the constructor gets the signature; otherwise it is placed
			        // afterwards.
			        if (App.MailEditor.ToLower() == "html")
			        {
			            htmlSignature = signature;
			        }
			        var w = new MailEditor("Новое сообщение", fromName, mailTo, true, htmlSignature );
			        maileditor_StartWaitEvent.Set();

			        if (htmlSignature.Length == 0 && signature.Length > 0)
			        {
			            w.mySignature = signature;
			            w.SignaturePlacement();
			        }
			       
			        w.CheckIsMediaEditor();
							w.ShowActivated = true;
							w.Show();
	
			        // Each call is guarded separately, so one failure does not skip the rest.
			        try
					{
			            IsHitTestVisible = true;
					}
			        catch
					{
					}
	
			        try
					{
			            w.Activate();
					}
			        catch
					{
					}
			        try
					{
			            w.TimerActivate();
					}
			        catch
					{
					}

			        return;

				}
			    catch (Exception ex)
				{
			        if (App.DebugMode)
			        {
			            App.DebugMsg("СОБЫТИЕ №1082:   " + ex.Message);
			        }
				}
			    // Reached only when the inner block threw, so input is restored.
			    IsHitTestVisible = true;
			}
		    catch (Exception exe)
			{
		        if (App.DebugMode)
		        {
		            App.DebugMsg("СОБЫТИЕ №1083:   " + exe.Message);
		        }
			}
		}

		#endregion Methods 
	}
}
