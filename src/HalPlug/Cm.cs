/*
 * Runs the given executable with "cc" and then "lrep", stopping after a failed "cc"; true only
 * when both calls succeed.
 */
using HalBot.Messages;

namespace HalPlug
{
    internal static class Cm
    {
        internal static bool CheckConnection(string cmPath)
        {
            if (!Hal.ProcessExecutor.Execute(cmPath, "cc"))
                return false;

            return Hal.ProcessExecutor.Execute(cmPath, "lrep");
        }
    }
}
