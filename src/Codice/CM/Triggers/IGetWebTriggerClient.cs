/*
 * Disposable factory returning a web trigger client for a given trigger path.
 */
using System;

namespace Codice.CM.Triggers
{
    public interface IGetWebTriggerClient : IDisposable
    {
        IWebTriggerClient Get(string triggerPath);
    }
}
