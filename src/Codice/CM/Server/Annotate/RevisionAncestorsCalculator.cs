/*
 * Collects the direct ancestors of one revision: its parent first, then each merge source in the
 * order the data provider lists them, skipping ids that resolve to no revision.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.Annotate
{
    public class RevisionAncestorsCalculator
    {
        /// <summary>
        /// These are the lookups GetRevisionAncestors relies on, and it treats a null return from
        /// either as nothing found.
        /// </summary>
        public interface IDataProvider
        {
            RevisionInfo GetRevision(long revId);
            List<long> GetMergeSources(long revId);
        }

        internal static IList<RevisionInfo> GetRevisionAncestors(RevisionInfo revInfo, IDataProvider dataProvider)
        {
            IList<RevisionInfo> result = new List<RevisionInfo>();

            RevisionInfo parentRevInfo = dataProvider.GetRevision(revInfo.ParentId);
            if (parentRevInfo != null)
                result.Add(parentRevInfo);

            // For example, revision 10 with parent 7 and merge sources [10, 4, 99], where 99 is
            // unknown, yields [7, 4].
            List<long> mergeSources = dataProvider.GetMergeSources(revInfo.Id);
            if (mergeSources == null)
                return result;

            foreach (long mergeSource in mergeSources)
            {
                // datos corruptos donde la colección de merges sources contiene la misma rev (i.e. changeset id corrupto en la tabla de revisions)
                if (mergeSource == revInfo.Id)
                    continue;

                RevisionInfo mergeSourceRevInfo = dataProvider.GetRevision(mergeSource);
                if (mergeSourceRevInfo != null)
                    result.Add(mergeSourceRevInfo);
            }

            return result;
        }
    }
}
