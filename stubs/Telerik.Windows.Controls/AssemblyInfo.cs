// Stand-in for the Telerik WPF library (not served): only the members PridaTix uses.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Telerik.Windows.DragDrop
{
    // 001 imports this namespace (MainForm.MailToAndVcfImport.cs) but uses no type from it.
    internal static class Placeholder
    {
    }
}

namespace Telerik.Windows.Controls.ListViewItem
{
    // Target of an unused alias (MainForm.FolderNewDeleteDrop.cs). A namespace, not a type, so that files that
    // import both System.Windows.Controls and Telerik.Windows.Controls still find one ListViewItem.
    internal static class Placeholder
    {
    }
}
