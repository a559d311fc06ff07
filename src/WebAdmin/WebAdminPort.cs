/*
 * Compile-time port numbers for plain and SSL listening.
 */
#nullable enable

namespace WebAdmin
{
    internal static class WebAdminPort
    {
        internal const int Port = 7178;
        internal const int SslPort = 7179;
    }
}
