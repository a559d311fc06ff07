/*
 * Registers a purge request for one repository. Each requested extension and OlderThan value is
 * copied into a PurgeFileTypeRequest, the ItemHandler service's RegisterPurgeRequest is called
 * under AuthenticatedCall.RunForOrganization, and the new purge id is returned.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using WebAdmin.CloudApi.Models.Requests;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;
using PlasticPipe.Server;

namespace WebAdmin.CloudApi.Controllers.Purge
{
    internal class RegisterPurge : IRegisterPurge
    {
        RegisterPurgeResponse IRegisterPurge.Register(
            string organization, RepId repId, string repoName,
            RegisterPurgeRequest request, SEID user, PlasticMethodCall methodCall)
        {
            // The list keeps the request order; a null FileTypes array throws
            // NullReferenceException here, before anything is registered.
            var fileTypes = new List<PurgeFileTypeRequest>(request.FileTypes.Length);
            foreach (RegisterPurgeRequest.FileType fileType in request.FileTypes)
            {
                fileTypes.Add(new PurgeFileTypeRequest(fileType.Extension, fileType.OlderThan));
            }

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;
            Guid purgeId = AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () =>
                    ((IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler"))
                        .RegisterPurgeRequest(orgId, repId, fileTypes, trId, user, clientMachine));

            return new RegisterPurgeResponse { PurgeId = purgeId };
        }
    }
}
