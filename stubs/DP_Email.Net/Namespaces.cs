// Replacement for the DP_Email mail library (not served): namespaces that PridaTix files import
// but take nothing from. Each holds one internal marker so that its using line resolves.
namespace DP_Email
{
    internal static class DP_EmailMarker { }
}

namespace DP_Email.classes
{
    internal static class DP_EmailClassesMarker { }
}

namespace DP_Email.Net.Cmc
{
    internal static class DP_EmailCmcMarker { }
}

namespace DP_Email.Net.Imap
{
    internal static class DP_EmailImapMarker { }
}

namespace DP_Email.Net.Mime
{
    internal static class DP_EmailMimeMarker { }
}

namespace DP_Email.Net.Pop3
{
    internal static class DP_EmailPop3Marker { }
}

namespace DP_Email.Net.Security
{
    internal static class DP_EmailSecurityMarker { }
}

namespace DP_Email.Net.Smtp
{
    internal static class DP_EmailSmtpMarker { }
}
