/*
 * Declares how SEIDs are resolved and authenticated: setup from a parameter string, lookups
 * between names, SEIDs and SecurityMembers, authentication by password, token or internal call,
 * credential validation, and Refresh and Stop.
 */
namespace Codice.CM.Server
{
    public interface ISEIDProvider
    {
        // Life cycle

        void ConfigureProvider(string parameters);

        // Requests

        bool IsKnownSeid(Codice.CM.Common.SEID seid);

        Codice.CM.Common.SEID[] GetSEIDGroups(Codice.CM.Common.SEID seid);

        /// <summary>
        /// The bool selects whether the name is taken as a group; GetNameFromSEID maps in the other
        /// direction.
        /// </summary>
        Codice.CM.Common.SEID GetSEIDFromName(
            string name,
            bool bIsGroup);

        string GetNameFromSEID(Codice.CM.Common.SEID seid);

        Codice.CM.Common.SecurityMember[] GetSecurityMembers(string pattern);

        Codice.CM.Common.SecurityMember[] GetUsers(string pattern);

        Codice.CM.Common.SecurityMember[] GetGroups(string pattern);

        Codice.CM.Common.SecurityMember[] GetGroupMembers(string name);

        Codice.CM.Common.SecurityMember GetSecurityMemberFromName(string name);

        // Authentication

        Codice.CM.Common.SEID GetSEID(
            string user,
            string password,
            short clientBuildNumber);

        /// <summary>
        /// Takes a name and a TimeSpan expiration instead of a password.
        /// </summary>
        Codice.CM.Common.SEID GetSEIDForInternalCall(
            string name,
            System.TimeSpan expiration);

        void Refresh();

        void Stop();

        /// <summary>
        /// Try pattern: the language requires every implementation to assign the out seid, but
        /// callers should use it only when the result is true.
        /// </summary>
        bool TryAuthenticateFromToken(string token, out Codice.CM.Common.SEID seid);

        bool TryAuthenticateFromUserAndPassword(string user, string password, out Codice.CM.Common.SEID seid);

        SecurityManager.Tokens.TokenValidationResult ValidateCredentials(Codice.CM.Common.SEID seid);
    }
}
