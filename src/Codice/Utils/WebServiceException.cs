/*
 * For a WebException carrying an HTTP 403 Forbidden response, returns the response body. In every
 * other case, or when that body can't be read, it returns ex.Message.
 */
using System;
using System.IO;
using System.Net;

namespace Codice.Utils
{
    internal static class WebServiceException
    {
        internal static string GetExceptionMessage(Exception ex)
        {
            if (!(ex is WebException))
                return ex.Message;

            HttpWebResponse resp = ((WebException)ex).Response as HttpWebResponse;

            if (resp == null)
                return ex.Message;

            if (resp.StatusCode != HttpStatusCode.Forbidden)
                return ex.Message;

            try
            {
                using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                return ex.Message;
            }
        }
    }
}
