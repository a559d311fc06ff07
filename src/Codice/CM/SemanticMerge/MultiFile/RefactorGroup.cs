using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge.MultiFile
{
    /// <summary>
    /// The items (files) that declarations moved between: they are merged together.
    /// </summary>
    public class RefactorGroup
    {
        public Language Language { get; private set; }

        public HashSet<long> ItemIds { get; private set; }

        public RefactorGroup(Language language, IEnumerable<long> itemIds)
        {
            Language = language;
            ItemIds = new HashSet<long>(itemIds);
        }
    }
}
