/*
 * Describes a workspace selector as a tree of classes shaped for XmlSerializer. A workspace holds
 * repository selectors, each with item selectors that point at a branch, label, checkout branch or
 * shelve. Each class keeps the public parameterless constructor the serializer needs, and public
 * fields other than name become elements.
 */
using System.Xml.Serialization;

namespace Codice.CM.Common.Selectors
{
    public class BaseSelector
    {
        /// <summary>
        /// Inherited by every selector type, so name is written as an attribute on each of their
        /// elements.
        /// </summary>
        [XmlAttribute]
        public string name;
    }

    public class WorkspaceSelector
    {
        public RepositorySelector[] Selectors;

        #region Default constructor

        public WorkspaceSelector()
        {
        }

        #endregion
    }

    public class RepositorySelector : BaseSelector
    {
        public ItemSelector[] items;
        public string mount;
        public string root;

        #region Default constructor

        public RepositorySelector()
        {
        }

        #endregion
    }

    public class ItemSelector : BaseSelector
    {
        public string path;
        /// <summary>
        /// Starts true, so a deserialized selector whose XML omits recursive stays recursive.
        /// </summary>
        public bool recursive = true;
        public BranchSelector branch;
        public LabelSelector label;
        public CheckoutBranch checkout;
        public ShelveSelector shelve;

        #region Default constructor

        public ItemSelector()
        {
        }

        #endregion
    }

    public class BranchSelector : BaseSelector
    {
        public string revno;
        public string changeset;
        public bool smart;
        public string cutInheritance;

        #region Default constructor

        public BranchSelector()
        {
        }

        #endregion
    }

    public class LabelSelector : BaseSelector
    {
        #region Default constructor

        public LabelSelector()
        {
        }

        #endregion
    }

    public class CheckoutBranch : BaseSelector
    {
        #region Default constructor

        public CheckoutBranch()
        {
        }

        #endregion
    }

    public class ShelveSelector : BaseSelector
    {
        #region Default constructor

        public ShelveSelector()
        {
        }

        #endregion
    }
}
