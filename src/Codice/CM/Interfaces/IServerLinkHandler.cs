/*
 * Declares read-only link lookups within one RepId: by a long linkId, by a linkName string, or the
 * whole list as an array. All three take orgId first and trId, user and clientMachine last.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface IServerLinkHandler : Codice.CM.Server.ICmService
    {
        LinkInfo GetLinkInfo(
            uint orgId,
            RepId repId,
            long linkId,
            Guid trId,
            SEID user,
            string clientMachine);

        LinkInfo GetLinkInfoByName(
            uint orgId,
            RepId repId,
            string linkName,
            Guid trId,
            SEID user,
            string clientMachine);

        LinkInfo[] GetLinkList(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine);
    }
}
