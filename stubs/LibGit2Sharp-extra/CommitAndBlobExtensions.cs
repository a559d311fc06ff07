// Stands in for two members of the LibGit2Sharp build the code was written against, which the
// served LibGit2Sharp package does not have: Commit.ParentIds and Blob.ContentAsUtf8(). They hand
// on to the served package's Commit.Parents and Blob.GetContentText.
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LibGit2Sharp
{
    public static class CommitAndBlobExtensions
    {
        extension(Commit commit)
        {
            public IEnumerable<ObjectId> ParentIds
            {
                get { return commit.Parents.Select(parent => parent.Id); }
            }
        }

        public static string ContentAsUtf8(this Blob blob)
        {
            return blob.GetContentText(Encoding.UTF8);
        }
    }
}
