/*
 * Plain data holder pairing annotated content with its revision and a merge-destination flag.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class AnnotateInfo
    {
        public string Content;
        public RevisionInfo Rev;
        public bool IsMergeDstRev;
    }
}
