/*
 * Checks that a Mantis server can be reached and answers with the expected version. It sends base
 * URL + PHP path + "?info=1&user=" plus the configured user name, then passes the reply text to
 * ExtensionServices.IsValidReturnString with "2.0" as the required version. A version mismatch, an
 * unknown user or a failed request ends in an exception, not in false.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;


using Codice.Utils;
using Codice.Client.Common;

namespace Codice.Client.IssueTracker.Mantis
{
    internal class MantisTestConnection
    {
        internal static bool TestConnection(IssueTrackerConfiguration config)
        {
            HttpWebRequest request = (HttpWebRequest)
                WebRequest.Create(
                    config.GetValue(MantisExtension.BASE_URL_KEY) + config.GetValue(MantisExtension.PLASTIC_PHP_KEY)
                    + string.Format("?info=1&user={0}", config.GetValue(MantisExtension.USER_KEY)));

            request.Timeout=10000; // 10 seconds of timeout

            using (StreamReader stream = new
                StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                return ExtensionServices.IsValidReturnString(stream.ReadToEnd(), REQUIRED_VERSION);
        }

        const string TASK_CONTROL_SHORT_NAME = "Mantis";
        const string REQUIRED_VERSION = "2.0";
    }
}
