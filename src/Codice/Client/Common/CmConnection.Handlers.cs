/*
 * Creates the ProfileManager from profiles.conf lazily, and only once, so every caller shares a
 * single instance.
 */
namespace Codice.Client.Common
{
    public partial class CmConnection
    {
        /// <summary>
        /// The profiles of profiles.conf, read once.
        /// </summary>
        public ProfileManager GetProfileManager()
        {
            // The lock keeps the null check and the creation together, so two threads cannot each
            // create a manager.
            lock (mProfileManagerLock)
            {
                if (mProfileManager == null)
                    mProfileManager = ProfileManager.Create(GetBuildPlasticServer());

                return mProfileManager;
            }
        }

        ProfileManager mProfileManager;
        readonly object mProfileManagerLock = new object();
    }
}
