/*
 * Gets annotate entries for one revision of a repository, passing an encryption key and the
 * requesting user.
 */
#nullable enable

using System.Collections.Generic;

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.WebApi.Models;

namespace WebAdmin.WebApi.Controllers
{
    public interface IAnnotateQuery
    {
        IEnumerable<AnnotateModel> Get(
            string organization,
            RepId repId,
            int revisionId,
            string encryptionKey,
            SEID seid,
            PlasticMethodCall methodCall);
    }
}
