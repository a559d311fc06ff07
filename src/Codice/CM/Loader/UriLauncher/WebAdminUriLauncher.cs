/*
 * Opens a browser for server administration. Cloud and DVCS editions get the installation
 * documentation page, with tracking parameters and a section anchor chosen by platform. Other
 * editions load the server configuration and open the local web admin tool on its configured port.
 * OpenBrowser starts the platform's own URL opener.
 */
using System;
using System.Diagnostics;

using Codice.Utils;

namespace Codice.CM.Loader.UriLauncher
{
    internal static class WebAdminUriLauncher {
        /// <summary>
        /// {0} is filled with the platform's tracking source and {1} with the section anchor. The
        /// doubled braces in the interpolated pieces become single format placeholders.
        /// </summary>
        const string TARGET_URI_DOC_FOR_CLOUD_ED_FORMAT = "https://www.docs-portal.example/documentation/installation/plastic-scm-version-control-installation-guide.shtml" +
                                                           $"?utm_source={{0}}" +
                                                           $"&utm_medium=app" +
                                                           $"&utm_campaign=serveradmin" +
                                                           $"#{{1}}";

        /// <summary>
        /// Always returns 0. The browser process is started without waiting for it or checking
        /// whether it started.
        /// </summary>
        internal static int Run(LoaderArguments sargs) {
            if (IsCloudEdition() || IsDVCSEdition() ) {
                // On Windows, for example, this gives utm_source=win and the anchor #Windows.
                string targetUriForCloudEd = string.Format(TARGET_URI_DOC_FOR_CLOUD_ED_FORMAT, GetPlatformUtmSource(), GetPlatformUriSection());
                
                OpenBrowser(targetUriForCloudEd);
                
                return 0;
            }


            // Configuration is loaded from the arguments before the web admin port is read from
            // ServerConf.
            LoaderApp.InitConfiguration(sargs);

            OpenBrowser("http://127.0.0.1:" +
                        Server.ServerConf.Get().GetWebAdminToolPort());
            return 0;
        }

        public static void OpenBrowser(string url) {
            if (PlatformIdentifier.IsMac()) {
                Process.Start("open", url);
                return;
            } else if (PlatformIdentifier.IsWindows()) {
                // cmd treats "&" as a command separator, so each one is escaped with "^" to keep
                // the query string whole when it is passed to "start".
                url = url.Replace("&", "^&");
                ProcessStartInfo startInfo = new ProcessStartInfo {
                    FileName = "cmd",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Arguments = "/c start " + url
                };
                Process.Start(startInfo);
                return;
            } else {
                Process.Start("xdg-open", url);
            }
        }

        /// <summary>
        /// Any platform that is neither Mac nor Windows gets the Linux section.
        /// </summary>
        static string GetPlatformUriSection() {
            if (PlatformIdentifier.IsMac())
                return "MacOS";

            if (PlatformIdentifier.IsWindows())
                return "Windows";

            return "Linux";
        }

        /// <summary>
        /// Uses the same platform checks as the section anchor, so the two values always describe
        /// the same platform.
        /// </summary>
        static string GetPlatformUtmSource() {
            if (PlatformIdentifier.IsMac())
                return "mac";

            if (PlatformIdentifier.IsWindows())
                return "win";

            return "linux";
        }
        
        static bool IsCloudEdition() {
            return SecurityManager.License.LicenseFeaturesChecker.IsCloudEdition();
        }
        
        static bool IsDVCSEdition() {
            return SecurityManager.License.LicenseFeaturesChecker.IsDvcsEdition();
        }
    }
}
