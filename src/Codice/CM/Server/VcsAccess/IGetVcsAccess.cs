using System;

namespace Codice.CM.Server.VcsAccess
{
    /// <summary>
    /// Gets the credential to reach the VCS of one organization, project and connection.
    /// </summary>
    internal interface IGetVcsAccess
    {
        VcsAccessCredential GetCredential(string organizationId, Guid projectId, Guid connectionId);
    }
}
