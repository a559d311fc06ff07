/*
 * Reports whether a changed node's xlink differs from the xlink the workspace currently has at the
 * same path, answering false when either xlink is missing.
 */
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.UndoCheckOut
{
    public static class IsXlinkEdited
    {
        public static bool Check(
            string cmPath,
            Xlink chgXlink,
            IGetWorkspaceXlink getWorkspaceXlink)
        {
            if (chgXlink == null)
                return false;

            Xlink wkXlink = getWorkspaceXlink.ForCmPath(cmPath);

            if (wkXlink == null)
                return false;

            return XlinkChangedChecker.IsChanged(chgXlink, wkXlink);
        }
    }
}
