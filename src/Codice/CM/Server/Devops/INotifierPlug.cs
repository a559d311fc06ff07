/*
 * Declares one async call that sends a text message to a list of recipients.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Codice.CM.Server.Devops
{
    public interface INotifierPlug
    {
        Task NotifyMessage(
            string text,
            List<string> recipients);
    }
}
