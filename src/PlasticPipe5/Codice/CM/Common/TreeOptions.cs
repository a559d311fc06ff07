using System;

namespace PlasticPipe5.Codice.CM.Common
{
    /// <summary>
    /// Tree options enum that is used to request a tree from the Server.
    /// </summary>
    [Flags]
    public enum TreeOptions
    {
        /// <summary>
        /// Only request the root node.
        /// </summary>
        None = 0x00,

        /// <summary>
        /// Request all the tree hierarchy.
        /// </summary>
        Recursive = 0x01,

        /// <summary>
        /// Requeset only the directories in the tree.
        /// </summary>
        OnlyDirectories = 0x02
    }
}
