/*
 * Pairs a child item with the kind of change it underwent, and reports an empty name when there is
 * no child.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Differences
{
    public class ChildrenItemChange
    {
        public string Name { get { return mChild != null ? mChild.Name : string.Empty; } }
        public ChildrenItemChangeType Type { get { return mType; } }
        public ChildItem Child { get { return mChild; } }

        public ChildrenItemChange(ChildItem child, ChildrenItemChangeType type)
        {
            mType = type;
            mChild = child;
        }

        ChildrenItemChangeType mType;
        ChildItem mChild;
    }
}
