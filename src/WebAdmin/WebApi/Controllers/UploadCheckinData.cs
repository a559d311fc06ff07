/*
 * Handles the two steps of sending file content for a REST checkin. RegisterFileToUpload stores a
 * new upload under a fresh guid with its declared segment count. TryUploadSegment later looks that
 * record up by organization, repository and guid, checks the segment number and hex MD5, and
 * passes the bytes to UploadFile. Both methods resolve the organization id from its name first and
 * run their storage work through AuthenticatedCall for that organization and user. Errors found
 * here come back as false with a message meant for a bad request response.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;

using WebAdmin.Controllers;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WebApi.Controllers
{
    /// <summary>
    /// Receives the content of the files a REST checkin refers to: an upload is registered with its
    /// number of segments, then each segment arrives with its MD5.
    /// </summary>
    public class UploadCheckinData : IUploadCheckinData
    {
        Guid IUploadCheckinData.RegisterFileToUpload(
            string organization,
            RepId repId,
            int numSegments,
            SEID user,
            PlasticMethodCall? methodCall)
        {
            // The id is resolved outside the authenticated call and captured by the lambda below.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // The guid is made here, not by storage, so it can be returned to the client, which
            // must send it with every segment.
            Guid fileUploadId = Guid.NewGuid();

            // The stored segment count is what TryUploadSegment later uses to bound segment
            // numbers and to spot the last one.
            AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => UploadFile.SaveNewFileToUpload(
                    orgId, repId, fileUploadId, (ulong)numSegments));

            return fileUploadId;
        }

        /// <summary>
        /// The last segment is the one numbered one less than the registered count; it also
        /// records the total size of the file.
        /// </summary>
        bool IUploadCheckinData.TryUploadSegment(
            string organization,
            RepId repId,
            Guid fileUploadId,
            int segment,
            string hexMd5,
            Stream dataStream,
            int dataLength,
            SEID user,
            PlasticMethodCall? methodCall,
            out string badRequestErrorMessage)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            // The lookup runs under the same organization and user scope as the registration.
            FileToUploadInfo fileToUpload = AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => DataQueryFactory.Get().GetFileToUploadInfo(orgId, repId, fileUploadId));

            // An empty result means nothing was registered under this guid for this organization
            // and repository.
            if (fileToUpload.IsEmpty)
            {
                badRequestErrorMessage = string.Format(
                    "The file upload ID {0} was not requested.", fileUploadId);
                return false;
            }

            // Segments are numbered from zero. With 4 declared segments, 0 to 3 pass and 4 is
            // rejected here.
            if (segment >= fileToUpload.NumSegments)
            {
                badRequestErrorMessage = string.Format(
                    "Segment ID must be less than {0}, the segment length declared when the " +
                    "file upload ID was requested.", fileToUpload.NumSegments);
                return false;
            }

            byte[] md5;
            try
            {
                // Each pair of hex digits gives one byte, so 32 hex characters give a 16-byte
                // hash. An odd length or a non-hex character throws FormatException.
                md5 = Convert.FromHexString(hexMd5);
            }
            catch (FormatException)
            {
                badRequestErrorMessage = string.Format("Invalid MD5 hash '{0}'.", hexMd5);
                return false;
            }

            // The flag is true only for the last number. With 4 segments, segment 3 passes true
            // and segments 0 to 2 pass false.
            if (!UploadFile.TryStoreSegment(
                    organization,
                    repId,
                    fileUploadId,
                    (ulong)segment,
                    segment == fileToUpload.NumSegments - 1,
                    dataStream,
                    dataLength,
                    new HashInfo(HashAlgorithmType.Md5, md5),
                    HashInfo.Empty,
                    false,
                    user,
                    methodCall,
                    out int _))
            {
                // Any false result from TryStoreSegment is reported to the client as an MD5
                // mismatch.
                badRequestErrorMessage = string.Format(
                    "The MD5 hash of segment {0} doesn't match its content.", segment);
                return false;
            }

            // The out message must be assigned on every path, so success sets it to null.
            badRequestErrorMessage = null;
            return true;
        }
    }
}
