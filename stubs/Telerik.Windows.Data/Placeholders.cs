// Stand-in for the Telerik WPF library (not served). 001 uses no type from this assembly; it is
// built only because 001's start check wants Telerik.Windows.Data.dll in the program folder.

namespace Telerik.Windows.Data
{
    internal static class Placeholder
    {
    }
}
