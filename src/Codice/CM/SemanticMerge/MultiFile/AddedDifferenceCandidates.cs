using System.Collections.Generic;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// The declarations of one language added to files only one contributor changed, by the contributor that did it.
    /// </summary>
    public class AddedDifferenceCandidates
    {
        public List<CandidateDeclaration> Src = new List<CandidateDeclaration>();
        public List<CandidateDeclaration> Dst = new List<CandidateDeclaration>();

        public bool IsEmpty
        {
            get { return Src.Count == 0 && Dst.Count == 0; }
        }

        public List<CandidateDeclaration> Get(bool isSrc)
        {
            return isSrc ? Src : Dst;
        }
    }
}
