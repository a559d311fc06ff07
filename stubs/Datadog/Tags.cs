// Stands in for Datadog.Trace's Tags, whose package is not served: the tag names the code sets
// with Span.SetTag (the same names UploadBackupToTencent writes as literals).
namespace Datadog.Trace
{
    public static class Tags
    {
        public const string HttpMethod = "http.method";
        public const string HttpStatusCode = "http.status_code";
    }
}
