/*
 * Looks up local Unix users and groups by name through Mono.Unix and returns the numeric id as
 * text, for example "1000". Any lookup failure is logged at debug level and gives null.
 */
using System;

using Mono.Unix;

using Codice.LogWrapper;

namespace Codice.CM.SEIDInfo
{
    /// <summary>
    /// Ids of the local Unix users and groups: the uid or gid as text.
    /// </summary>
    public class UnixSEIDInfo : ISEIDInfo
    {
        public string GetUserIDFromName(string name)
        {
            try
            {
                // An unknown name makes the UnixUserInfo constructor throw, and the catch below
                // turns that into null.
                return new UnixUserInfo(name).UserId.ToString();
            }
            catch (Exception e)
            {
                mLog.DebugFormat("No local user '{0}': {1}", name, e.Message);
                return null;
            }
        }

        public string GetGroupIDFromName(string name)
        {
            try
            {
                // Same as for users: a failed group lookup throws and ends up as null.
                return new UnixGroupInfo(name).GroupId.ToString();
            }
            catch (Exception e)
            {
                mLog.DebugFormat("No local group '{0}': {1}", name, e.Message);
                return null;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("UnixSEIDInfo");
    }
}
