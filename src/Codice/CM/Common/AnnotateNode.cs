/*
 * Pairs a revision with the list of its ancestors.
 */
using System;
using System.Collections;

namespace Codice.CM.Common
{
    [Serializable]
    public class AnnotateNode
    {
        public RevisionInfo RevInfo;
        public IList Ancestors;
    }
}
