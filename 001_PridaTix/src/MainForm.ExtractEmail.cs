/*
 * Two ExtractEmail overloads forward to the six-argument ExtractEmail, one taking explicit
 * arguments, one reading stored g_ fields.
 */
using System.Windows;

namespace PridaTix {
  /// <summary>
  /// Interaktionslogik für Window.xaml
  /// </summary>
  public partial class MainForm : Window {

    /// <summary>
    /// Passes an empty string and null as the last two arguments and returns that call's result.
    /// </summary>
    public bool ExtractEmail (string emlFile2, string tmpPath, string purpose, bool OnlySaveAttachments) {
      return ExtractEmail(emlFile2, tmpPath, purpose, OnlySaveAttachments, "", null);
    }

    /// <summary>
    /// Reads the g_ fields, so they must be set first; the forwarded call's result is discarded.
    /// </summary>
    public void ExtractEmail () {
      ExtractEmail(g_emlFile2, g_tmpPath, g_purpose, g_OnlySaveAttachments, g_myMessage, null);
    }
  }
}
