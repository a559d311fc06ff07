/*
 * Converts a mount id chain to and from text, writing GUIDs root first and joined by dots, and
 * rebuilds the chain by the reverse steps.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Mount
{
    public static class MountPointIdParser
    {
        public static string GetString(MountPointId mountId)
        {
            if (mountId == null)
                return string.Empty;

            if (mountId.Parent == null)
                return mountId.Id.ToString();

            var mountIds = new Stack<string>();

            while (mountId != null)
            {
                mountIds.Push(mountId.Id.ToString());
                mountId = mountId.Parent;
            }

            // A Stack enumerates from its last push, so the root, pushed last, comes first: xlink
            // X under root R gives "R.X".
            return string.Join(".", mountIds.ToArray());
        }

        public static MountPointId Parse(string mountIdStr)
        {
            if (string.IsNullOrEmpty(mountIdStr))
                return null;

            string[] strItems = mountIdStr.Split('.');

            // The first item must be a known root GUID, otherwise BuildRootFromSerialization
            // throws. Later items become nested xlinks in order.
            MountPointId mount = MountPointId.BuildRootFromSerialization(new Guid(strItems[0]));

            for (int i = 1; i < strItems.Length; i++)
                mount = MountPointId.BuildForXlink(new Guid(strItems[i]), mount);

            return mount;
        }
    }
}
