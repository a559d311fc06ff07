/*
 * Builds a changed-items tree by hand: a root directory with a child directory "b" marked
 * MovedDst, and "b" holds an added file "f". No node for the move's source exists.
 * BuildWorkspaceChangedTree.ForCmPaths is asked for /b and /b/f with the true flag, and the test
 * expects at least one ItemError and a null tree, not a partial one.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Xunit;

namespace Server.Tests.Core
{
    public class WorkspaceChangedTreeTests
    {
        [Fact]
        public void AMovedDirectoryWhoseSourceIsMissingIsLeftOutWhenErrorsAreIgnored()
        {
            WorkspaceTreeChangedNode root = new WorkspaceTreeChangedNode(string.Empty,
                new RevisionInfo { Id = 1, ItemId = 1, Type = EnumRevisionType.enDirectory }, TreeNodeStatus.Normal);
            WorkspaceTreeChangedNode moved = new WorkspaceTreeChangedNode("b",
                new RevisionInfo { Id = 5, ItemId = 5, Type = EnumRevisionType.enDirectory }, TreeNodeStatus.MovedDst);
            moved.AddChild(new WorkspaceTreeChangedNode("f",
                new RevisionInfo { Id = 6, ItemId = 6, Type = EnumRevisionType.enTextFile }, TreeNodeStatus.Added));
            root.AddChild(moved);

            List<ItemError> errors = new List<ItemError>();
            // The errors list is filled by the call. Ordinal comparers make path matching
            // case-sensitive.
            WorkspaceTreeChangedNode result = BuildWorkspaceChangedTree.ForCmPaths(
                new List<string> { "/b", "/b/f" }, false, root, true, errors,
                StringComparer.Ordinal, StringComparison.Ordinal);

            Assert.NotEmpty(errors);
            Assert.Null(result);
        }
    }
}
