/*
 * Holds protocol name strings. C# const values are copied into referencing assemblies, so changing
 * one requires rebuilding them.
 */
namespace PlasticPipe
{
    public static class PlasticProtocols
    {
        public const string TcpProtocol = "plastic";
        public const string SslProtocol = "ssl";
        public const string UdtProtocol = "udt";
        public const string SslUdtProtocol = "sudt";
    }
}
