/*
 * Reports the running assembly's version as text, or null when the assembly has no version.
 */
using System.Reflection;

namespace WebAdmin.WebUI.Controllers.ModelBuilder
{
    public class ServerVersion : IServerVersion
    {
        string IServerVersion.Get()
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        }
    }
}
