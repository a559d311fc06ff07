/*
 * Verb names are sent verbatim through ToString, so their spelling matters.
 */
namespace Codice.Axosoft.AxosoftAPI
{
    public enum HttpVerb
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
