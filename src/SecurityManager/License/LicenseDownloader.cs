/*
 * Fetches auto-renewed license bytes from a remote service using the stored license token, and
 * makes no request when the token is null. On success it returns the downloaded bytes. An HTTP 403
 * response is turned into a locally built remotely-disabled license, while any other failure is
 * logged and yields null. Once the client has been created, the finally block disposes it on every
 * path.
 */
using System;
using System.Net;

using Codice.CM.Server;
using Codice.LogWrapper;
using Newtonsoft.Json;

namespace SecurityManager.License
{
    internal static class LicenseDownloader
    {
        public static byte[] DownloadLicenseData()
        {
            string licenseToken = LicenseHelper.GetLicenseToken();

            if (licenseToken == null)
                return null;

            AutoRenewalClient autoRenewalClient = new AutoRenewalClient();

            try
            {
                byte[] licenseData = autoRenewalClient.GetAutorenewedLicense(licenseToken);
                mLog.InfoFormat("The license was correctly downloaded.");
                return licenseData;
            }
            catch (WebException ex)
            {
                // Only a WebException that carries an HTTP response can be sorted by status code.
                // Transport errors without a response are handled like any other failure.
                HttpWebResponse exceptionResponse = ex.Response as HttpWebResponse;

                if (exceptionResponse == null)
                {
                    LogException(ex);
                    return null;
                }

                if (exceptionResponse.StatusCode == HttpStatusCode.Forbidden)
                {
                    mLog.InfoFormat("The license was remotely disabled.");
                    return LicenseHelper.BuildRemotelyDisabledLicenseData();
                }

                LogException(ex);
                return null;
            }
            catch (Exception ex)
            {
                LogException(ex);
                return null;
            }
            finally
            {
                autoRenewalClient.Dispose();
            }
        }

        private static void LogException(Exception e)
        {
            mLog.ErrorFormat("Unable to download the remote auto-renewal license: {0}", e.Message);
            mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
        }

        static readonly ILog mLog =
             LogManager.GetLogger("LicenseManager");
    }
}
