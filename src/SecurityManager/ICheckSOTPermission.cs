/*
 * Extends ICheckPermission with one check of a SOT object against the requested permissions, for a
 * given user, organization and transaction.
 */
#nullable enable

using System;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    public interface ICheckSOTPermission : ICheckPermission
    {
        bool CheckSOTPermission(
            uint orgId,
            SOT obj,
            Permissions permissions,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
