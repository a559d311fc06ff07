/*
 * Picks OS-specific group and SEID lookup helpers once, at construction, and answers the
 * ISEIDProvider interface mostly by forwarding each user or group query to the group helper
 * together with the fixed working mode. In name-and-ID mode, a SEID's data is built as "name:id",
 * with the id taken from the SEID helper, and the name is recovered by splitting at the colon.
 * Token and password authentication always report failure, and credential validation always
 * returns Ok. GetSEID derives the SEID from the user name alone; the password and build number are
 * not read.
 */
using Codice.CM.Common;
using Codice.CM.Common.Encryption;
using Codice.CM.SEIDInfo;

using SecurityManager.Tokens;

namespace Codice.CM.Server.LocalGroupProvider
{
    public class LocalGroupSEIDProvider : ISEIDProvider
    {
        public LocalGroupSEIDProvider(SEIDWorkingMode mode)
        {
            var os = System.Environment.OSVersion;
            // Every Windows platform id selects the Windows helpers, and any other platform gets
            // the Unix ones.
            if (os.Platform == System.PlatformID.Win32NT ||
                os.Platform == System.PlatformID.Win32S ||
                os.Platform == System.PlatformID.Win32Windows ||
                os.Platform == System.PlatformID.WinCE)
            {
                mGroupInfoObject = new GroupInfo.WinServerGroupInfo();
                mSEIDInfo = new WinSEIDInfo();
            }
            else
            {
                mGroupInfoObject = new GroupInfo.UnixServerGroupInfo();
                mSEIDInfo = new UnixSEIDInfo();
            }
            // The mode stays fixed for the life of the instance and is passed into every group
            // query below.
            mWorkingMode = mode;
        }

        SecurityMember[] ISEIDProvider.GetUsers(string pattern)
        {
            return mGroupInfoObject.GetUsers(pattern, mWorkingMode);
        }

        SecurityMember[] ISEIDProvider.GetGroups(string pattern)
        {
            return mGroupInfoObject.GetGroups(pattern, mWorkingMode);
        }

        SecurityMember[] ISEIDProvider.GetGroupMembers(string name)
        {
            return mGroupInfoObject.GetGroupMembers(name, mWorkingMode);
        }

        bool ISEIDProvider.IsKnownSeid(SEID seid)
        {
            return mGroupInfoObject.IsKnownSeid(seid, mWorkingMode);
        }

        SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
        {
            return mGroupInfoObject.GetSecurityMembers(pattern, mWorkingMode);
        }

        SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
        {
            return mGroupInfoObject.GetSEIDGroups(seid, mWorkingMode);
        }

        SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
        {
            return mGroupInfoObject.GetSecurityMemberFromName(name, mWorkingMode);
        }

        /// <summary>
        /// Takes nothing from parameters, so the constructor's mode is the only setting.
        /// </summary>
        void ISEIDProvider.ConfigureProvider(string parameters)
        {
        }

        SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
        {
            string strSeidInfo = null;
            // A mode matching neither case leaves strSeidInfo null, and a SEID is then built with
            // null data.
            switch (mWorkingMode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    strSeidInfo = name;
                    break;

                case SEIDWorkingMode.NameIDWorkingMode:
                    // Example: name "alice" with id "1001" gives data "alice:1001". A null or
                    // empty id returns null, which GetSEID turns into
                    // CmInvalidCredentialsException.
                    strSeidInfo = GetIDStringForNameIDMode(name, bIsGroup);
                    if ((strSeidInfo == null) || (strSeidInfo == string.Empty))
                        return null;
                    strSeidInfo = string.Format("{0}:{1}", name, strSeidInfo);
                    break;
            }

            return new SEID(strSeidInfo, bIsGroup);
        }

        string ISEIDProvider.GetNameFromSEID(SEID seid)
        {
            string name = null;
            switch (mWorkingMode)
            {
                case SEIDWorkingMode.NameWorkingMode:
                    name = seid.Data;
                    break;

                case SEIDWorkingMode.NameIDWorkingMode:
                    try
                    {
                        // Splits at every colon and keeps the first piece, so "alice:1001" yields
                        // "alice" and data with no colon comes back whole. The catch falls back to
                        // the raw data if splitting throws.
                        string[] data = seid.Data.Split(":".ToCharArray());
                        name = data[0];
                    }
                    catch (System.Exception)
                    {
                        name = seid.Data;
                    }
                    break;

                default:
                    // Unlike GetSEIDFromName, which builds a SEID for any mode, an unrecognised
                    // mode here throws.
                    throw new CmException("INVALID_WORKING_MODE_WINSEID",
                            mWorkingMode.ToString());
            }
            return name;
        }

        bool ISEIDProvider.TryAuthenticateFromToken(string token, out SEID seid)
        {
            seid = null;
            return false;
        }

        bool ISEIDProvider.TryAuthenticateFromUserAndPassword(string user, string password, out SEID seid)
        {
            seid = null;
            return false;
        }

        TokenValidationResult ISEIDProvider.ValidateCredentials(SEID seid)
        {
            return TokenValidationResult.Ok;
        }

        SEID ISEIDProvider.GetSEID(string user, string password, short clientBuildNumber)
        {
            // The cast is needed because GetSEIDFromName is an explicit interface implementation
            // and cannot be called through this directly.
            SEID seid = ((ISEIDProvider)this).GetSEIDFromName(user, false);
            if (seid == null)
                throw new CmInvalidCredentialsException();
            return seid;
        }

        SEID ISEIDProvider.GetSEIDForInternalCall(string name, System.TimeSpan expiration)
        {
            // Ignores the expiration and uses the bare name in every mode, so in name-and-ID mode
            // the data carries no ":id" part.
            return new SEID(name, false);
        }

        void ISEIDProvider.Refresh() { }

        void ISEIDProvider.Stop() { }

        /// <summary>
        /// Collapses both null and empty ids to null, so GetSEIDFromName's caller-facing result has
        /// a single failure value.
        /// </summary>
        private string GetIDStringForNameIDMode(string name, bool bIsGroup)
        {
            string seidInfo = null;

            if (bIsGroup)
                seidInfo = mSEIDInfo.GetGroupIDFromName(name);
            else
                seidInfo = mSEIDInfo.GetUserIDFromName(name);

            if (string.IsNullOrEmpty(seidInfo))
                return null;

            return seidInfo;
        }

        private SEIDInfo.ISEIDInfo mSEIDInfo;
        private GroupInfo.IGroupInfo mGroupInfoObject;
        private SEIDWorkingMode mWorkingMode;
    }
}
