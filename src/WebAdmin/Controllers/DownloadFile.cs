/*
 * Serves revision contents over HTTP as a whole file, as an inclusive byte range or as one
 * fixed-size segment. Each download resolves the organization id from its name and runs a data
 * fetch inside an authenticated call for that organization. The fetch writes the requested bytes
 * to a temporary file and returns its path, which is then opened and streamed back with the given
 * content type. Before a range fetch, RevisionContentRange turns the byte bounds into segment
 * numbers, an offset into the first segment and a byte count for the last segment.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using PlasticPipe.Server;
using Codice.CM.Server;

using WebAdmin.WebApi.Controllers.Queries;
using System.IO;

namespace WebAdmin.Controllers
{
    public static class DownloadFile
    {
        public static IActionResult Download(
            string organization,
            RepId repId,
            long revId,
            long size,
            string contentType,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // Empty revisions get an empty stream at once, skipping the organization lookup and
            // the authenticated database fetch.
            if (size == 0)
                return DownloadEmptyFile(contentType);

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            string path = AuthenticatedCall.RunForOrganization(organization,
                seid,
                methodCall,
                () => DataFromDB.WriteToTemporaryFile(orgId, repId, revId, seid),
                true);

            // The stream is opened on the temporary file written by the fetch and passed unread to
            // the result, which copies it into the response.
            return BuildFileStreamResult(File.OpenRead(path), contentType);
        }

        public static IActionResult DownloadEmptyFile(string contentType)
        {
            return BuildFileStreamResult(Stream.Null, contentType);
        }

        public static IActionResult DownloadRange(
            string organization,
            RepId repId,
            long revId,
            long fromByte,
            long toByte,
            string contentType,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            // For example, fromByte 5000000 and toByte 9000000 give segments 1 and 2, a
            // first-segment offset of 805696 and a last-segment size of 611393.
            ulong firstSegment = RevisionContentRange.GetSegment(fromByte);
            ulong lastSegment = RevisionContentRange.GetSegment(toByte);
            int firstSegmentOffset = RevisionContentRange.GetFirstSegmentOffset(fromByte, firstSegment);
            // When both ends fall in one segment, the offset is subtracted so the size counts only
            // bytes from fromByte onward: fromByte 10 and toByte 19 give 20 - 10 = 10 bytes.
            int lastSegmentDataSize = RevisionContentRange.GetLastSegmentDataSize(toByte, lastSegment,
                firstSegment == lastSegment ? firstSegmentOffset : 0);

            string path = AuthenticatedCall.RunForOrganization(organization,
                seid,
                methodCall,
                () => DataFromDB.WriteRangeToTemporaryFile(orgId, repId, revId,
                    firstSegment, lastSegment, firstSegmentOffset, lastSegmentDataSize, seid),
                true);

            return BuildFileStreamResult(File.OpenRead(path), contentType);
        }

        public static IActionResult DownloadSegment(
            string organization,
            RepId repId,
            long revId,
            long segment,
            long size,
            string contentType,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            const long SegmentSize = RevisionContentRange.MaxSegmentSize;

            // Segments are numbered from zero, and one that starts at or past the end of the
            // content is not found; a size of 4194304 allows only segment 0.
            if (segment * SegmentSize >= size)
                return new NotFoundResult();

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            string path = AuthenticatedCall.RunForOrganization(organization,
                seid,
                methodCall,
                () => DataFromDB.WriteSegmentToTemporaryFile(orgId, repId, revId, (ulong)segment, seid),
                true);

            return BuildFileStreamResult(File.OpenRead(path), contentType);
        }

        static FileStreamResult BuildFileStreamResult(Stream stream, string contentType)
        {
            return new FileStreamResult(stream,
                string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
        }
    }
}
