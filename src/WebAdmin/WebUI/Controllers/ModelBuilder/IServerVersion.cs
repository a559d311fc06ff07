/*
 * Supplies the server version as a string.
 */
namespace WebAdmin.WebUI.Controllers.ModelBuilder
{
    public interface IServerVersion
    {
        string Get();
    }
}
