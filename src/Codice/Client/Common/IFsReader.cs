/*
 * Lists a directory's filesystem nodes or gets the node for one path.
 */
using System.Collections.Generic;

namespace Codice.Client.Common
{
    public interface IFsReader
    {
        IReadOnlyList<FsNode> GetNodes(string directory);

        FsNode GetFsNodeFromPath(string path);
    }
}
