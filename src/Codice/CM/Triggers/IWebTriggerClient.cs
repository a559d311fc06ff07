/*
 * Runs a web trigger against a URI, passing environment and trigger variables, the raw input, the
 * input split into lines, and a HumanReadableMessage.
 */
using System.Collections.Generic;

using Codice.CM.Common;



namespace Codice.CM.Triggers
{
    public interface IWebTriggerClient
    {
        void ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage);
    }
}
