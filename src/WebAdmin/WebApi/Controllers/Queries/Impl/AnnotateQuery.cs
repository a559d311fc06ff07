/*
 * Produces per-line annotation (blame) data for one revision of a repository. Get resolves the
 * organization id and then makes three authenticated server calls in order: repository info,
 * revision info, and the annotate run. The annotate run uses those first two results, a decryptor
 * built from the caller's key, and adapters over the item and branch handlers. The annotated lines
 * are then projected into AnnotateModel objects. Server handlers are looked up by name in
 * ServiceGarage each time they are needed.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Encryption;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.ExternalHandlerAdapters;
using Codice.Client.BaseCommands;
using Codice.Client.BaseCommands.Annotate;
using Codice.Client.Commands;
using Codice.Utils;
using PlasticPipe.Server;

using WebAdmin.WebApi.Models;

using RevisionInfo = Codice.CM.Common.RevisionInfo;

namespace WebAdmin.WebApi.Controllers.Queries.Impl
{
    public class AnnotateQuery : IAnnotateQuery
    {
        IEnumerable<AnnotateModel> IAnnotateQuery.Get(
            string organization,
            RepId repId,
            int revisionId,
            string encryptionKey,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Resolved once and captured by the lambdas below, so all three calls use the same id.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string clientMachine = CmEnvironment.MachineName;

            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetRepositoryHandler().GetRepositoryInfo(orgId, repId, seid, clientMachine));

            // Needs the repository and revision to exist before the annotate step, which reads
            // repInfo.Id, repInfo.GetRepSpec() and revInfo.
            RevisionInfo revInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetItemHandler().GetRevisionInfo(
                    orgId, repId, revisionId, Constants.IMPLICIT_TRANSACTION, seid, clientMachine));

            // The comparison and encoding methods are passed as null. The decryptor is created
            // from encryptionKey with AES-128.
            IList<AnnotatedLine> lines = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => AnnotateWithExtendedInfo(
                    repInfo.Id,
                    revInfo,
                    repInfo.GetRepSpec(),
                    null,
                    null,
                    new AesEncryptionService(encryptionKey, EnumCompressionType.Aes128),
                    new ItemHandlerServerAdapter(GetItemHandler()),
                    new BranchHandlerServerAdapter(GetBranchHandler())));

            // Line is the zero-based position in the annotated list. Select is deferred, but it
            // runs over the already-built list, so no server call happens on enumeration.
            return lines.Select((line, index) => new AnnotateModel
            {
                Line = index,
                Owner = line.Author,
                Changeset = line.AnnotateInfo.Rev.Changeset,
                Branch = line.Branch,
                Date = line.AnnotateInfo.Rev.UtcTimeStamp,
                Comment = line.AnnotateInfo.Rev.Comment,
                RevisionId = line.AnnotateInfo.Rev.Id,
                ParentRevisionId = line.AnnotateInfo.Rev.ParentId
            });
        }

        /// <summary>
        /// Works in two stages. AnnotateOperation.Run computes the raw annotation list, and
        /// BuildAnnotationsWithBranchAndOwner then turns it into lines carrying branch names,
        /// resolved through a BranchNameResolver bound to repId.
        /// </summary>
        static List<AnnotatedLine> AnnotateWithExtendedInfo(
            RepId repId,
            RevisionInfo revInfo,
            RepositorySpec repSpec,
            string comparisonMethod,
            string encodingMethod,
            IDataDecryptor decryptor,
            IItemHandler itemHandler,
            IBranchHandler branchHandler)
        {
            List<AnnotateInfo> annotateInfoList = AnnotateOperation.Run(
                revInfo,
                null,
                null,
                repSpec,
                comparisonMethod,
                encodingMethod,
                false,
                decryptor,
                itemHandler,
                null);

            return AnnotateOperation.BuildAnnotationsWithBranchAndOwner(
                repSpec,
                annotateInfoList,
                new BranchNameResolver(repId, branchHandler));
        }

        /// <summary>
        /// The explicit cast throws InvalidCastException if the registered service is not of the
        /// expected handler type.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        static IServerBranchHandler GetBranchHandler()
        {
            return (IServerBranchHandler)ServiceGarage.Get().FindExternalService(
                "BranchHandler");
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");
        }
    }
}
