/*
 * Creates an AnnotateNode for a revision with an empty ancestors list, ready to be linked by the
 * graph builders.
 */
using System.Collections.Generic;
using Codice.CM.Common;

namespace Codice.CM.Server.Annotate
{
    internal static class AnnotateNodeBuilder
    {
        internal static AnnotateNode BuildAnnotateNode(RevisionInfo revInfo)
        {
            AnnotateNode result = new AnnotateNode();
            result.RevInfo = revInfo;
            result.Ancestors = new List<object>();
            return result;
        }
    }
}
