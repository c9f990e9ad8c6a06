// Stand-in for the Outlook interop assembly (Office host program, not served): only the members
// PridaTix uses. "new Application()" fails as on a machine without Outlook (class not
// registered), so callers take their own "Outlook not available" path. The interfaces are
// late-bound IDispatch interfaces, called by member name.
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders
    {
        olFolderContacts = 10
    }

    public enum OlItemType
    {
        olContactItem = 2
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [CoClass(typeof(ApplicationClass))]
    public interface Application
    {
        NameSpace GetNamespace(string type);
        object CreateItem(OlItemType itemType);
    }

    /// <summary>The Outlook application object: Outlook is not installed here, so creating it fails.</summary>
    public class ApplicationClass
    {
        public ApplicationClass()
        {
            throw new COMException("Класс Outlook.Application не зарегистрирован: Microsoft Outlook не установлен.", unchecked((int)0x80040154));
        }
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface NameSpace
    {
        MAPIFolder GetDefaultFolder(OlDefaultFolders folderType);
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface MAPIFolder
    {
        Items Items { get; }
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Items : IEnumerable
    {
        Items Restrict(string filter);
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ContactItem
    {
        string FirstName { get; set; }
        string LastName { get; set; }
        string FullName { get; set; }
        string CompanyName { get; set; }
        string Department { get; set; }
        string Email1Address { get; set; }
        string Email2Address { get; set; }
        string Email3Address { get; set; }
        string HomeAddress { get; set; }
        string HomeAddressStreet { get; set; }
        string BusinessAddressStreet { get; set; }
        string HomeTelephoneNumber { get; set; }
        string BusinessTelephoneNumber { get; set; }
        string MobileTelephoneNumber { get; set; }
        string BusinessFaxNumber { get; set; }
        string UserCertificate { get; set; }
        void Save();
    }
}
