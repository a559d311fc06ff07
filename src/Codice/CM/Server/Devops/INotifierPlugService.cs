using System.Collections.Generic;
using System.Threading.Tasks;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// The notifier plug operation, with the plug name as an extra first argument.
    /// </summary>
    public interface INotifierPlugService
    {
        Task NotifyMessage(string notifierName, string text, List<string> recipients);
    }
}
