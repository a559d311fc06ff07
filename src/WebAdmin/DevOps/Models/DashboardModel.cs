/*
 * Dashboard view data listing the mergebots and plugs.
 */
using System.Collections.Generic;

namespace WebAdmin.DevOps.Models
{
    public class DashboardModel
    {
        public List<MergebotModel> Mergebots { get; set; }
        public List<PlugModel> Plugs { get; set; }

        /// <summary>
        /// True only when both lists are null or empty; a single item in either list makes it
        /// false.
        /// </summary>
        public bool IsEmpty()
        {
            return (Mergebots == null || Mergebots.Count == 0) &&
                (Plugs == null || Plugs.Count == 0);
        }
    }
}
