/*
 * Holds a list of cloud workspaces with a total count. BuildEmpty gives a total of zero and an
 * empty list that is not null.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Workspaces
{
    public class CloudWorkspaceList
    {
        public List<CloudWorkspaceInfo> Workspaces;
        public int Total;

        public static CloudWorkspaceList BuildEmpty()
        {
            CloudWorkspaceList result = new CloudWorkspaceList();

            result.Total = 0;
            result.Workspaces = new List<CloudWorkspaceInfo>(0);

            return result;
        }
    }
}
