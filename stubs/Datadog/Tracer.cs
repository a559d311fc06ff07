// Stands in for Datadog.Trace's Tracer, whose package is not served. There is no Datadog agent:
// each finished span is written as one debug line to the "Datadog" log instead of being sent.
using System;

namespace Datadog.Trace
{
    public class Tracer
    {
        public static Tracer Instance { get; } = new Tracer();

        public Scope StartActive(
            string operationName,
            ISpanContext parent = null,
            string serviceName = null,
            DateTimeOffset? startTime = null,
            bool finishOnClose = true,
            bool ignoreActiveScope = false)
        {
            Span span = new Span(
                operationName, serviceName, startTime ?? DateTimeOffset.UtcNow);

            return new Scope(span, finishOnClose);
        }
    }
}
