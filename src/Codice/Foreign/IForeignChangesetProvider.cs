using System.Collections.Generic;

namespace Codice.Foreign
{
    /// <summary>
    /// What the synchronized side already holds, offered to the remote during pack negotiation
    /// so that only the missing objects are sent.
    /// </summary>
    public interface IForeignChangesetProvider
    {
        /// <summary>
        /// The hashes of at most maxCount commits most recently synchronized, newest first; an
        /// empty list when nothing was synchronized yet.
        /// </summary>
        List<string> GetLatestSynchronized(int maxCount);

        /// <summary>
        /// True when the object with this hash is already synchronized.
        /// </summary>
        bool Exists(string hash);
    }
}
