/*
 * Reads a user's stored profile and the organization's profile template, and applies a patch to
 * the profile. TryPatchUserProfile loads both, merges the patch through ConfigMerger and writes
 * the merged profile back to the file located by the organization id and seid id.
 */
using Codice.CM.Common;

using System.Collections.Generic;
using WebAdmin.WebApi.Controllers.Config;
using WebAdmin.WebApi.Controllers.Profile;
using WebAdmin.WebApi.Controllers.Template;

namespace WebAdmin.WebApi.Controllers
{
    internal static class UsersControl
    {
        internal static List<ConfigEntry> GetUserProfile(uint orgId, string seidId)
        {
            string profileFilePath = UserProfileStorage.GetFilePath(orgId, seidId);
            return UserProfileStorage.Load(profileFilePath);
        }

        internal static List<TemplateEntry> GetProfileTemplate(uint orgId)
        {
            string templateFilePath = ProfileTemplateStorage.GetFilePath(orgId);
            return ProfileTemplateStorage.Load(templateFilePath);
        }

        internal static bool TryPatchUserProfile(
            uint orgId, string seidId,
            List<ConfigEntry> userProfilePatch,
            out List<ConfigEntry> resultUserProfile)
        {
            List<TemplateEntry> profileTemplate = GetProfileTemplate(orgId);
            List<ConfigEntry> userProfile = GetUserProfile(orgId, seidId);

            // If the merge fails, the method returns false and nothing is saved, so the stored
            // profile stays as it was.
            if (!ConfigMerger.TryMergeConfig(
                    profileTemplate, userProfile, userProfilePatch, out resultUserProfile))
                return false;

            SaveUserProfile(orgId, seidId, resultUserProfile);
            return true;
        }

        static void SaveUserProfile(uint orgId, string seidId, List<ConfigEntry> userProfile)
        {
            // Uses the same path lookup as GetUserProfile, so the next read returns the saved
            // profile.
            string profileFilePath = UserProfileStorage.GetFilePath(orgId, seidId);
            UserProfileStorage.Save(userProfile, profileFilePath);
        }
    }
}
