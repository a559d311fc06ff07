// Stands in for Datadog.Trace's Scope, whose package is not served: holds the active span and,
// when asked to, finishes it on dispose.
using System;

namespace Datadog.Trace
{
    public class Scope : IDisposable
    {
        public Span Span { get; }

        internal Scope(Span span, bool finishOnClose)
        {
            Span = span;
            mbFinishOnClose = finishOnClose;
        }

        public void Dispose()
        {
            if (mbFinishOnClose)
                Span.Finish();
        }

        readonly bool mbFinishOnClose;
    }
}
