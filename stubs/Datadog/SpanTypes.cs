// Stands in for Datadog.Trace's SpanTypes, whose package is not served: the span type names
// the code sets on Span.Type.
namespace Datadog.Trace
{
    public static class SpanTypes
    {
        public const string Http = "http";
    }
}
