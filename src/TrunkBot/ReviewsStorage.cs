/*
 * Keeps code reviews in a text file, one serialized Review per line, and rereads the whole file on
 * every call. Each write rewrites the whole file. A single static lock serializes these
 * read-modify-write cycles among callers in the same process. Two reviews are the same when their
 * ReviewId matches and their repository matches case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

namespace TrunkBot
{
    /// <summary>
    /// The code reviews a mergebot knows of, one JSON line each in a text file. A review is
    /// identified by its repository and review id; writing it again replaces the old line.
    /// </summary>
    internal static class ReviewsStorage
    {
        internal static void WriteReview(Review review, string filePath)
        {
            lock (mLock)
            {
                List<Review> reviews = Read(filePath);
                // Removing before adding makes the write an upsert: at most one line per review,
                // and the updated one goes to the end.
                reviews.RemoveAll(r => IsSameReview(r, review));
                reviews.Add(review);
                Write(reviews, filePath);
            }
        }

        internal static void DeleteReview(Review review, string filePath)
        {
            lock (mLock)
            {
                List<Review> reviews = Read(filePath);

                // When nothing matched, the file is not rewritten, and a missing file is not
                // created.
                if (reviews.RemoveAll(r => IsSameReview(r, review)) == 0)
                    return;

                Write(reviews, filePath);
            }
        }

        internal static List<Review> GetBranchReviews(
            string repository, int branchId, string filePath)
        {
            lock (mLock)
            {
                // Matches the repository case-insensitively, like IsSameReview, but selects by
                // branch id rather than review id.
                return Read(filePath).Where(r =>
                    r.BranchId == branchId &&
                    string.Equals(r.Repository, repository, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        static bool IsSameReview(Review a, Review b)
        {
            return a.ReviewId == b.ReviewId &&
                string.Equals(a.Repository, b.Repository, StringComparison.OrdinalIgnoreCase);
        }

        static List<Review> Read(string filePath)
        {
            // A missing file counts as no reviews, so the first WriteReview creates it.
            if (!File.Exists(filePath))
                return new List<Review>();

            return File.ReadAllLines(filePath)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => JsonConvert.DeserializeObject<Review>(line))
                .ToList();
        }

        static void Write(List<Review> reviews, string filePath)
        {
            File.WriteAllLines(filePath, reviews.Select(r => JsonConvert.SerializeObject(r)));
        }

        static readonly object mLock = new object();
    }
}
