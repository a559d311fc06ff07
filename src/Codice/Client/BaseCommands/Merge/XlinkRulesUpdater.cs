/*
 * Adds an expansion rule to one xlink when a branch expansion reports it. If the xlink already
 * contains that rule, it is left unchanged. Otherwise its rule list is replaced by the result of
 * WorkingExpansionRuleSetter.SetWorkingExpansionRule.
 */
using Codice.Client.Common.Xlinks;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge
{
    internal class XlinkRulesUpdater : XlinkBranchExpander.IExpansionRulesUpdater
    {
        Xlink mXlink;

        internal XlinkRulesUpdater(Xlink xlink)
        {
            mXlink = xlink;
        }

        void XlinkBranchExpander.IExpansionRulesUpdater.UpdateExpansionRule(
            string xlinkCmPath, ExpansionRule newRule)
        {
            if (WorkingExpansionRuleSetter.ContainsExpansionRule(
                    mXlink.ExpansionRules, newRule))
            {
                return;
            }

            mXlink.ExpansionRules = WorkingExpansionRuleSetter.SetWorkingExpansionRule(
                mXlink.ExpansionRules, newRule);
        }
    }
}
