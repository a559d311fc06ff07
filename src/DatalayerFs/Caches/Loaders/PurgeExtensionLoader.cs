/*
 * Builds an organization's two purge extension caches once: one maps extension name to offset and
 * the other maps offset to name. NameReader.Read parses the purge extensions file into parallel
 * Offsets and Names lists. Both dictionaries are presized to the entry count, each pair is stored
 * in both directions, and the elapsed time is logged.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    public class PurgeExtensionLoader :
        RepositoriesBidirectionalCacheInitializationLoader<string, uint>.IUpdateCaches
    {
        public PurgeExtensionLoader(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void RepositoriesBidirectionalCacheInitializationLoader<string, uint>.IUpdateCaches.Update(
            uint orgId,
            Dictionary<string, uint> directCache,
            Dictionary<uint, string> reverseCache)
        {
            int before = Environment.TickCount;

            NamesData namesData = NameReader.Read(
                mStorageFiles.GetPurgeExtensionsFile(orgId));

            // Both dictionaries receive one entry per name, so each one is sized from the same
            // count.
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(
                namesData.Offsets.Count, directCache);

            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(
                namesData.Offsets.Count, reverseCache);

            for (int i = 0; i < namesData.Offsets.Count; i++)
            {
                // Offsets and Names are read at the same index i, so entry i of each list
                // describes one extension.
                uint nameOffset = (uint)namesData.Offsets[i];
                string nameValue = namesData.Names[i];

                // An extension repeated at two offsets keeps the later offset in directCache,
                // while reverseCache keeps both offsets.
                directCache[nameValue] = nameOffset;
                reverseCache[nameOffset] = nameValue;
            }

            mLog.DebugFormat("Time indexing purge extensions: {0} ms.", Environment.TickCount - before);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        readonly StorageFiles mStorageFiles;
    }
}
