/*
 * Node of an in-memory workspace tree, linked to its parent and children and carrying the revision
 * and repository spec it was loaded from.
 */
using System;
using System.Collections;

namespace PlasticPipe5.Codice.CM.Common
{
    [Serializable]
    public class WorkspaceTreeNode
    {
        public string Name;

        public RevisionInfo RevInfo;

        // Spec of the repository where the RevisionInfo comes from
        public RepositorySpec RepSpec;

        public DateTime Timestamp;

        public WorkspaceTreeNode Parent;

        public IList Children;

        /// <summary>
        /// The two flags are excluded from serialization, so a deserialized node has both set to
        /// false.
        /// </summary>
        [NonSerialized]
        public bool bVisited = false;

        [NonSerialized]
        public bool bMarkedAsRemoved = false;
    }
}
