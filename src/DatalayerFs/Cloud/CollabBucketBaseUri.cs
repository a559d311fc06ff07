/*
 * Builds relative paths of the form storage/v1/b/{name}/o for collab bucket names, one output per
 * input name and in the same order.
 */
using System.Linq;

namespace DatalayerFs.Cloud
{
    public static class CollabBucketBaseUri
    {
        public static string[] BuildForBuckets(string[] collabBucketNames)
        {
            return collabBucketNames
                .Select(BuildForBucket)
                .ToArray();
        }

        public static string BuildForBucket(string collabBucketName)
        {
            return "storage/v1/b/" + collabBucketName + "/o";
        }
    }
}
