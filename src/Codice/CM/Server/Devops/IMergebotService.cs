using System.Threading.Tasks;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Life cycle of a mergebot running in the server.
    /// </summary>
    public interface IMergebotService
    {
        Task Initialize();

        Task Start();

        void Stop();
    }
}
