/*
 * Lists the four plug kinds, stored as byte values starting at zero.
 */
using System.Reflection;

namespace Codice.CM.Server.Devops
{
    [Obfuscation(Exclude = true)]
    public enum PlugType : byte {
        ContinuousIntegration,
        IssueTracker,
        Notifier,
        Mergebot
    }
}
