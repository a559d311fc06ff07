/*
 * Declares the InitService and ShutdownService lifecycle pair for a server service.
 */
namespace Codice.CM.Server
{
    public interface ICmService
    {
        // Life cycle

        void InitService();
        void ShutdownService();
    }
}
