using System;
using System.Security.Authentication;

using Codice.LogWrapper;

namespace PlasticPipe
{
    internal static class EnableSslProtocols
    {
        private static readonly SslProtocols AllTlsExcept13 =
            SslProtocols.Tls |
            SslProtocols.Tls11 |
            SslProtocols.Tls12;

        /// <summary>
        /// Computed once and cached, with None meaning not yet computed. There is no lock, but
        /// concurrent first calls compute the same value.
        /// </summary>
        internal static SslProtocols All
        {
            get
            {
                if (mInitializedProtocols != SslProtocols.None)
                    return mInitializedProtocols;

                OperatingSystem os = Environment.OSVersion;
                // Non-Windows platforms get TLS 1.0 through 1.3.
                if (os.Platform != PlatformID.Win32NT)
                {
                    mInitializedProtocols =
                        AllTlsExcept13 | SslProtocols.Tls13;
                    return mInitializedProtocols;
                }

                // Windows starts with 1.0–1.2. Since 20348 is below 22000, any build from 20348 up
                // passes the check and gets 1.3.
                mInitializedProtocols = AllTlsExcept13;

                // NOTE - this code relies on the possibly incorrect assumptions that
                // - Windows version is the same as code thinks
                // - underlying TLS provider is Microsoft's Schannel, not OpenSSL
                if (os.Version.Build >= WINDOWS_11_MIN_BUILD_NUMBER ||
                    os.Version.Build >= WINDOWS_SERVER_2022_MIN_BUILD_NUMBER)
                {
                    mLog.InfoFormat(
                        "Detected Windows build number {0}, enabling TLS1.3",
                        os.Version.Build);
                    mInitializedProtocols |= SslProtocols.Tls13;
                }

                return mInitializedProtocols;
            }
        }

        private static SslProtocols mInitializedProtocols = SslProtocols.None;

        // TLS 1.3 is only enabled on Windows 11 and Windows Server 2022 or later builds
        private const int WINDOWS_11_MIN_BUILD_NUMBER = 22000;
        private const int WINDOWS_SERVER_2022_MIN_BUILD_NUMBER = 20348;

        private static readonly ILog mLog = LogManager.GetLogger("EnableSslProtocols");
    }
}
