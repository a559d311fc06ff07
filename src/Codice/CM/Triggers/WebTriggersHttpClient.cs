/*
 * Holds the single HttpClient that web trigger requests are sent through.
 */
using System.Net.Http;

namespace Codice.CM.Triggers
{
    internal static class WebTriggersHttpClient
    {
        internal static readonly HttpClient Default = new HttpClient();
    }
}
