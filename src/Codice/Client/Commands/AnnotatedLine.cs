/*
 * Pairs an author, branch and revision spec with an AnnotateInfo for one annotated line, and
 * decides whether that line comes from a change that has no checked-in revision.
 */
using Codice.CM.Common;

namespace Codice.Client.Commands
{
    public class AnnotatedLine
    {
        public string Author;
        public string Branch;
        public string Revision;
        public AnnotateInfo AnnotateInfo;

        /// <summary>
        /// The short form leaves Branch as the empty string.
        /// </summary>
        public AnnotatedLine(string author, string revSpec, AnnotateInfo info) :
            this (author, string.Empty, revSpec, info)
        {
        }

        public AnnotatedLine(
            string author,
            string branch,
            string revSpec,
            AnnotateInfo info)
        {
            Author = author;
            Branch = branch;
            Revision = revSpec;
            AnnotateInfo = info;
        }

        /// <summary>
        /// True when there is no revision to attribute the line to: missing info, missing revision,
        /// a checked-out revision, or a changeset of -1.
        /// </summary>
        public bool IsLocalChange()
        {
            return AnnotateInfo == null
                || AnnotateInfo.Rev == null
                || AnnotateInfo.Rev.CheckedOut
                || AnnotateInfo.Rev.Changeset == -1;
        }
    }
}
