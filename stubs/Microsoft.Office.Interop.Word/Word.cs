// Stand-in for the Word interop assembly (Office host program, not served): only the members
// PridaTix uses. "new Application()" fails as on a machine without Word (class not registered),
// so callers take their own "Word not available" path. The interfaces are late-bound IDispatch
// interfaces, called by member name. The namespace holds no type named System, so the
// "using Microsoft.Office.Interop.Word;" inside namespace PridaTix hides nothing of System.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Declares the Word automation types that the program calls by member name, with enum values
    /// equal to those of Word's own enums; creating the application object always throws, so no
    /// Documents or _Document object is ever reached through it.
    /// </summary>
    public enum WdSaveFormat
    {
        wdFormatDocument = 0,
        wdFormatText = 2,
        wdFormatRTF = 6,
        wdFormatHTML = 8,
        wdFormatWebArchive = 9,
        wdFormatFilteredHTML = 10
    }

    public enum WdAlertLevel
    {
        wdAlertsNone = 0
    }

    public enum WdOpenFormat
    {
        wdOpenFormatAuto = 0
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Application
    {
        WdAlertLevel DisplayAlerts { get; set; }
        bool ScreenUpdating { get; set; }
        bool Visible { get; set; }
        Documents Documents { get; }
        void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CoClass(typeof(ApplicationClass))]
    public interface Application : _Application
    {
    }

    /// <summary>The Word application object: Word is not installed here, so creating it fails.</summary>
    public class ApplicationClass
    {
        /// <summary>
        /// Unlike the real Word class, which starts Word wherever it is installed, this constructor
        /// throws a COMException on every machine, whether Word is present or not.
        /// </summary>
        public ApplicationClass()
        {
            throw new COMException("Класс Word.Application не зарегистрирован: Microsoft Word не установлен.", unchecked((int)0x80040154));
        }
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Documents
    {
        _Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform);

        _Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible);
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Document
    {
        Words Words { get; }
        ProofreadingErrors SpellingErrors { get; }
        bool GrammarChecked { get; set; }
        bool SpellingChecked { get; set; }
        Characters Characters { get; }
        WebOptions WebOptions { get; }
        void Activate();
        Range Range(ref object Start, ref object End);
        void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);

        void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks);

        void CheckSpelling(ref object CustomDictionary, ref object IgnoreUppercase, ref object AlwaysSuggest, ref object CustomDictionary2,
            ref object CustomDictionary3, ref object CustomDictionary4, ref object CustomDictionary5, ref object CustomDictionary6,
            ref object CustomDictionary7, ref object CustomDictionary8, ref object CustomDictionary9, ref object CustomDictionary10);
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Words
    {
        Range First { get; }
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Range
    {
        string Text { get; set; }
        void InsertBefore(string Text);
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ProofreadingErrors
    {
        int Count { get; }
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Characters
    {
        int Count { get; }
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WebOptions
    {
        Microsoft.Office.Core.MsoEncoding Encoding { get; set; }
    }
}

namespace Microsoft.Office.Core
{
    // Stand-in for office.dll's MsoEncoding (only the value PridaTix uses).
    public enum MsoEncoding
    {
        msoEncodingCyrillic = 1251
    }
}
