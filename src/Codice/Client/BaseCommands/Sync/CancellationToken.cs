/*
 * Turns a console cancel event into a flag that callers poll through IsCanceled, and tells the
 * notifier, when there is one, that Ctrl+C was detected.
 */
using System;
using Codice.Client.Commands;

namespace Codice.Client.BaseCommands.Sync
{
    internal class CancellationToken
    {
        internal CancellationToken(ICmdNotifier notifier)
        {
            mNotifier = notifier;
        }

        internal bool IsCanceled()
        {
            return mbIsCancelled;
        }

        internal void Cancel(object sender, ConsoleCancelEventArgs args)
        {
            mbIsCancelled = true;

            // Marks the event handled, so the runtime does not end the process and callers can
            // react to the flag instead.
            args.Cancel = true;

            if (mNotifier == null)
                return;

            mNotifier.NotifyMessage(
                BaseCommandsLocalization.GetString(
                    BaseCommandsLocalization.Name.BisyncCtrlCDetected));
        }

        ICmdNotifier mNotifier;

        volatile bool mbIsCancelled;
    }
}
