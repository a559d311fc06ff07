using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

using Codice.CM.Common.CloudRegion;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    /// <summary>
    /// The regions of cloud organizations already resolved, keyed by the original URL of the
    /// organization's server (the Organization field of each region), kept in memory and saved
    /// as a JSON list to a file so that they survive a restart. Safe for use from several threads.
    /// </summary>
    public class CloudOrganizationRegionCache
    {
        /// <summary>
        /// Loads the file when it exists. A file that cannot be read or parsed is logged and the
        /// cache starts empty; the file is written over on the next addition.
        /// </summary>
        public CloudOrganizationRegionCache(string cacheFile)
        {
            mCacheFile = cacheFile;
            mRegions = new Dictionary<string, CloudOrganizationRegion>(
                StringComparer.OrdinalIgnoreCase);

            Load();
        }

        public bool TryResolveFromCache(
            PlasticPipe.PlasticServer server,
            out CloudOrganizationRegion region)
        {
            region = null;

            if (server == null || server.OriginalUrl == null)
                return false;

            lock (mLock)
                return mRegions.TryGetValue(server.OriginalUrl, out region);
        }

        /// <summary>
        /// Replaces any region already kept for the same organization.
        /// </summary>
        public void AddToCacheAndSaveToFile(CloudOrganizationRegion region)
        {
            if (region == null || region.Organization == null)
                return;

            lock (mLock)
            {
                mRegions[region.Organization] = region;
                Save();
            }
        }

        public void RemoveFromCacheAndSaveToFile(PlasticPipe.PlasticServer server)
        {
            if (server == null || server.OriginalUrl == null)
                return;

            lock (mLock)
            {
                if (!mRegions.Remove(server.OriginalUrl))
                    return;

                Save();
            }
        }

        void Load()
        {
            if (string.IsNullOrEmpty(mCacheFile) || !File.Exists(mCacheFile))
                return;

            try
            {
                List<CloudOrganizationRegion> regions =
                    JsonConvert.DeserializeObject<List<CloudOrganizationRegion>>(
                        File.ReadAllText(mCacheFile));

                if (regions == null)
                    return;

                foreach (CloudOrganizationRegion region in regions)
                {
                    if (region == null || region.Organization == null)
                        continue;

                    mRegions[region.Organization] = region;
                }
            }
            catch (Exception e)
            {
                mLog.WarnFormat(
                    "The cloud regions cache {0} could not be read: {1}", mCacheFile, e.Message);
            }
        }

        /// <summary>
        /// Called with mLock held. A failed write is logged; the cache in memory stays right.
        /// </summary>
        void Save()
        {
            if (string.IsNullOrEmpty(mCacheFile))
                return;

            try
            {
                string tmpFile = mCacheFile + ".tmp";

                File.WriteAllText(
                    tmpFile,
                    JsonConvert.SerializeObject(
                        new List<CloudOrganizationRegion>(mRegions.Values), Formatting.Indented));

                if (File.Exists(mCacheFile))
                    File.Delete(mCacheFile);

                File.Move(tmpFile, mCacheFile);
            }
            catch (Exception e)
            {
                mLog.WarnFormat(
                    "The cloud regions cache {0} could not be written: {1}", mCacheFile, e.Message);
            }
        }

        readonly string mCacheFile;
        readonly Dictionary<string, CloudOrganizationRegion> mRegions;
        readonly object mLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("CloudOrganizationRegionCache");
    }
}
