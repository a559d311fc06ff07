// Stands in for Datadog.Trace's ISpanContext, whose package is not served: the parent a new span
// continues.
namespace Datadog.Trace
{
    public interface ISpanContext
    {
    }
}
