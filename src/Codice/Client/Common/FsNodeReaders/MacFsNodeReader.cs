/*
 * Mac listings go straight to the managed Unix reader, with no native fts path, through an
 * explicit interface implementation.
 */
using System.Collections.Generic;

namespace Codice.Client.Common.FsNodeReaders
{
    public class MacFsNodeReader : FsReader.IFsNodeReader
    {
        IReadOnlyList<FsNode> FsReader.IFsNodeReader.GetDirectoryChildren(string directory)
        {
            return UnixFsNodeReader.GetDirectoryChildren(directory);
        }
    }
}
