/*
 * Describes one item to add, with its name, item type, protection value, initial revision type and
 * revision info. Such items form a tree through a child list that Add creates on first use.
 */
namespace Codice.CM.Common
{
    [System.Serializable]
    public class AddInfo
    {
        public string Name;
        public Codice.CM.Common.EnumItemType ItemType;
        public int ItemFSProtection;
        public Codice.CM.Common.EnumRevisionType InitialRevisionType;
        public System.Collections.Generic.List<Codice.CM.Common.AddInfo> Children;
        public Codice.CM.Common.RevisionInfo RevInfo;

        public AddInfo()
        {
        }

        public AddInfo(
            string name,
            Codice.CM.Common.EnumItemType type,
            int ItemFSProtection,
            Codice.CM.Common.EnumRevisionType revType)
        {
            Name = name;
            ItemType = type;
            this.ItemFSProtection = ItemFSProtection;
            InitialRevisionType = revType;
        }

        public void Add(Codice.CM.Common.AddInfo child)
        {
            // Children stays null until the first Add, so code that reads it must handle a null
            // list for leaf items.
            if (Children == null)
                Children = new System.Collections.Generic.List<Codice.CM.Common.AddInfo>();

            Children.Add(child);
        }
    }
}
