// Stand-in for the Telerik WPF library (not served): only what PridaTix uses. 001 imports this
// namespace but uses no type from it; the gauge controls live in Telerik.Windows.Controls.dll.

namespace Telerik.Windows.Controls.Gauge
{
    internal static class Placeholder
    {
    }
}
