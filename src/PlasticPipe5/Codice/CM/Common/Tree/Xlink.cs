/*
 * Describes a link to another repository: the target changeset, the repository spec, flags for
 * relative repository and server, whether it is writable, and branch expansion rules. Cloning
 * builds a fresh repository spec and fresh rule objects, so changes to a clone do not reach the
 * original's spec or rules.
 */
using System.Collections.Generic;

namespace PlasticPipe5.Codice.CM.Common.Tree
{
    [System.Serializable]
    public class Xlink
    {
        public System.Guid GUID;
        public string Name;
        public string Root;

        public System.Guid ChangesetGuid;
        public RepositorySpec RepSpec;
        public bool Writable;
        public bool RelativeRepository;
        public bool RelativeServer;

        public IList<ExpansionRule> ExpansionRules;

        public void SetNewChangeset(System.Guid newCsetGuid)
        {
            ChangesetGuid = newCsetGuid;
        }

        public Xlink CloneXlink()
        {
            Xlink clone = new Xlink();
            Copy(clone);
            return clone;
        }

        /// <summary>
        /// Copying onto itself does nothing. RepSpec must be non-null here, and only its Name and
        /// Server are carried over. When this xlink has no rules, the destination keeps whatever
        /// rules it already had.
        /// </summary>
        public void Copy(Xlink dstXlink)
        {
            if (this == dstXlink)
                return;

            dstXlink.Writable = Writable;
            dstXlink.GUID = GUID;
            dstXlink.ChangesetGuid = ChangesetGuid;
            dstXlink.Name = Name;

            RepositorySpec originalRepSpec = RepSpec;
            dstXlink.RepSpec = new RepositorySpec();
            dstXlink.RepSpec.Name = originalRepSpec.Name;
            dstXlink.RepSpec.Server = originalRepSpec.Server;

            dstXlink.Root = Root;
            dstXlink.RelativeRepository = RelativeRepository;
            dstXlink.RelativeServer = RelativeServer;

            if (ExpansionRules == null)
                return;

            dstXlink.ExpansionRules = new List<ExpansionRule>(ExpansionRules.Count);
            foreach (ExpansionRule rule in ExpansionRules)
                dstXlink.ExpansionRules.Add(rule.Clone());
        }
    }

    [System.Serializable]
    public class ExpansionRule
    {
        public System.Guid Branch;
        public System.Guid TargetBranch;
        public bool bIsUserDefined;

        /// <summary>
        /// Copies the two branch GUIDs and the user-defined flag into a new rule.
        /// </summary>
        public ExpansionRule Clone()
        {
            ExpansionRule rule = new ExpansionRule();
            rule.Branch = Branch;
            rule.TargetBranch = TargetBranch;
            rule.bIsUserDefined = bIsUserDefined;

            return rule;
        }
    }
}
