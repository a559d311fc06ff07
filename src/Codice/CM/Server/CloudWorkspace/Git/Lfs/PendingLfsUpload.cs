using System.Net.Http;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Git;
using Codice.CM.Server.Git.Lfs;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Lfs
{
    // One LFS object to upload: the revision that references it on the GIT branch (RevId)
    // together with the path it has in that branch (GitPath) - GitPath is the user-visible
    // place that is mentioned if the object cannot be uploaded.
    readonly record struct PendingLfsUpload(GitLfsPointer Pointer, long RevId, string GitPath);
}
