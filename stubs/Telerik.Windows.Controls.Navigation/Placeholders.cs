// Stand-in for the Telerik WPF library (not served): only what PridaTix uses. 001 names these
// namespaces in using directives and aliases but uses no type from them.

namespace Telerik.Windows.Controls.Navigation
{
    internal static class Placeholder
    {
    }
}

// Target of an unused alias (MainForm.TransportStatus.cs); a namespace, so no type named Panel competes
// with System.Windows.Controls.Panel.
namespace Telerik.Windows.Controls.Navigation.Panel
{
    internal static class Placeholder
    {
    }
}

namespace Telerik.Windows.Controls.Docking
{
    internal static class Placeholder
    {
    }
}

namespace Telerik.Windows.Controls.RichTextBoxCommands
{
    internal static class Placeholder
    {
    }
}
