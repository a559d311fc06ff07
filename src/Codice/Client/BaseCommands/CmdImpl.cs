using System;

using Codice.Client.Commands;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Base of the command implementations: holds the notifier the command reports to. A command
    /// built with no notifier reports nothing.
    /// </summary>
    public class CmdImpl
    {
        public CmdImpl(ICmdNotifier notifier)
        {
            mNotifier = notifier;
        }

        protected void NotifyRawMessage(string msg, params Object[] rawFields)
        {
            if (mNotifier == null)
                return;

            mNotifier.NotifyRawMessage(msg, rawFields);
        }

        readonly ICmdNotifier mNotifier;
    }
}
