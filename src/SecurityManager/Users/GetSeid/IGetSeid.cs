/*
 * Resolves a SEID from a user and password through the supplied provider.
 */
#nullable enable

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager.Users.GetSeid
{
    public interface IGetSeid
    {
        SEID Get(ISEIDProvider seidProvider, string user, string password, short clientBuildNumber);
    }
}
