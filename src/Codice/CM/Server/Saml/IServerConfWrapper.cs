/*
 * Exposes one boolean server configuration query behind an interface.
 */
namespace Codice.CM.Server.Saml
{
    public interface IServerConfWrapper
    {
        bool HasToExcludeGroupsFromMainWorkingMode();
    }
}
