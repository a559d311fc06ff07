/*
 * Two moves that swap /a and /b cannot run directly, because each destination is still taken. The
 * test expects ComplexDependenciesChecker to queue three moves, one of them into a path containing
 * ".tmp-".
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Merge.Dependencies;
using Xunit;

namespace Server.Tests.Core
{
    public class MergeDependenciesTests
    {
        [Fact]
        public void TwoMovesSwappingNamesRenameToTheTemporaryNameBeforeMovingFromIt()
        {
            List<DiffMoved> moved = new List<DiffMoved>
            {
                new DiffMoved(new RevisionInfo { Id = 10, ItemId = 10 }, 0, "/a", 1, "/b", 1),
                new DiffMoved(new RevisionInfo { Id = 11, ItemId = 11 }, 0, "/b", 1, "/a", 1)
            };

            DependenciesOperations ops = ComplexDependenciesChecker.ProcessComplexDependencies(
                new List<DiffChanged>(), new List<DiffChanged>(), moved, null);

            List<DiffMoved> queued = ops.Operations.Cast<DiffMoved>().ToList();
            // The temporary path is recognised by the ".tmp-" marker in the destination of one
            // move and in the source of another.
            int toTmp = queued.FindIndex(m => m.DstPath.Contains(".tmp-"));
            int fromTmp = queued.FindIndex(m => m.SrcPath.Contains(".tmp-"));

            Assert.Equal(3, queued.Count);
            // The move into the temporary name must be queued before the move out of it, or the
            // second step would have nothing to move.
            Assert.True(toTmp < fromTmp);
        }
    }
}
