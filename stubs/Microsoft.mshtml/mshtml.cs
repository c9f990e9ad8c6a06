// Stand-in for the MSHTML interop assembly (Internet Explorer's HTML DOM, COM; not served):
// only the members PridaTix uses. The interfaces are late-bound IDispatch interfaces: a DOM
// object that the browser control hands out is cast to them and called by member name.
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface HTMLDocument
    {
        IHTMLWindow2 parentWindow { get; }
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLWindow2
    {
        void focus();
    }

    [ComImport, Guid("00020400-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLAnchorElement
    {
        string target { get; set; }
    }
}
