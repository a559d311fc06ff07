/*
 * Declares a segmented file upload: registering a file with its segment count yields a Guid, and
 * each later segment upload passes that Guid back as fileUploadId.
 */
using System;
using System.IO;

using Codice.CM.Common;

using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers
{
    public interface IUploadCheckinData
    {
        Guid RegisterFileToUpload(
            string organization,
            RepId repId,
            int numSegments,
            SEID user,
            PlasticMethodCall? methodCall);

        /// <summary>
        /// Returns a bool and hands back a bad-request message through the out parameter.
        /// </summary>
        bool TryUploadSegment(
            string organization,
            RepId repId,
            Guid fileUploadId,
            int segment,
            string hexMd5,
            Stream dataStream,
            int dataLength,
            SEID user,
            PlasticMethodCall? methodCall,
            out string badRequestErrorMessage);
    }
}
