/*
 * Keeps a repository's Unity project settings as attribute values attached to one object,
 * identified by csetZeroObjId, under three attribute names: one holds a JSON list of
 * UnityProjectInfo and two hold legacy plain strings. Reads fetch the attribute realizations for
 * that object and use the first one. Saving serializes the list, then creates or updates the
 * attribute and its realization. Saving and per-object cleaning both hold the organization-keyed
 * lock in mLock, while reads and whole-attribute deletes run without it. Cleaning and deletes log
 * failures and swallow them, but data-layer exceptions from reads and saves reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

using Codice.CM.Common;
using Codice.LogWrapper;

using SecurityManager;

namespace Codice.CM.Server.UnityProject
{
    static class UnityProjectSettingsStorage
    {
        /// <summary>
        /// Returns false when the attribute or its realization is missing, when the stored value is
        /// null, or when the JSON fails to parse; a parse failure is logged. On true, projects is
        /// never null: stored text "null" deserializes to null and is replaced by an empty list.
        /// </summary>
        internal static bool TryGetUnityProjects(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            out List<UnityProjectInfo> projects)
        {
            string attributeValue;
            if (!TryGetAttributeValue(
                orgId,
                repId,
                csetZeroObjId,
                UNITY_PROJECTS_ATTRIBUTE,
                out attributeValue) ||
                attributeValue == null)
            {
                projects = null;
                return false;
            }

            // Only deserialization is guarded here; exceptions from the attribute query above
            // propagate to the caller.
            try
            {
                projects = JsonSerializer.Deserialize<List<UnityProjectInfo>>(attributeValue) ??
                    new List<UnityProjectInfo>(0);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unity projects cannot be read. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                projects = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the raw stored string. It can be true with a null unityVersion, because
        /// TryGetAttributeValue passes through a null realization value unchanged.
        /// </summary>
        internal static bool TryGetLegacyUnityVersion(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            out string unityVersion)
        {
            return TryGetAttributeValue(
                orgId,
                repId,
                csetZeroObjId,
                LEGACY_UNITY_VERSION_ATTRIBUTE,
                out unityVersion);
        }

        /// <summary>
        /// Same behaviour as TryGetLegacyUnityVersion, but for the legacy project id attribute.
        /// </summary>
        internal static bool TryGetLegacyUnityProjectId(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            out string projectId)
        {
            return TryGetAttributeValue(
                orgId,
                repId,
                csetZeroObjId,
                LEGACY_UNITY_PROJECT_ID_ATTRIBUTE,
                out projectId);
        }

        /// <summary>
        /// Replaces the whole stored list with the serialized form of projects. A null list is
        /// stored as the text "null", which TryGetUnityProjects reads back as an empty list.
        /// Exceptions are not caught.
        /// </summary>
        internal static void SaveUnityProjects(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            List<UnityProjectInfo> projects,
            SEID author,
            Guid trId)
        {
            string attributeValue = JsonSerializer.Serialize(projects);

            SaveProjectSettingInAttribute(
                orgId,
                repId,
                csetZeroObjId,
                UNITY_PROJECTS_ATTRIBUTE,
                attributeValue,
                author,
                trId);
        }

        /// <summary>
        /// Removes this object's realizations of all three attributes but keeps the attribute
        /// definitions. It runs under the same organization lock as saves, so it cannot interleave
        /// with a save. Any failure is logged and swallowed, so deletions done before the failure
        /// stay done and later ones are skipped.
        /// </summary>
        internal static void TryCleanStoredUnitySettings(
            uint orgId,
            RepId repId,
            int csetZeroObjId)
        {
            try
            {
                mLock.Acquire(orgId);
                try
                {
                    // The query API takes a list of object ids, so the single id is wrapped once
                    // and reused for all three deletions.
                    List<long> objIds = new List<long>(1) { csetZeroObjId };
                    DeleteAttributeRealizations(orgId, repId, UNITY_PROJECTS_ATTRIBUTE, objIds);
                    DeleteAttributeRealizations(orgId, repId, LEGACY_UNITY_VERSION_ATTRIBUTE, objIds);
                    DeleteAttributeRealizations(orgId, repId, LEGACY_UNITY_PROJECT_ID_ATTRIBUTE, objIds);
                }
                finally
                {
                    mLock.Release(orgId);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unity project settings cannot be cleaned. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Deletes the legacy version attribute for the whole repository, not only for one object;
        /// failures only produce a warning.
        /// </summary>
        internal static void TryDeleteLegacyUnityVersion(
            uint orgId,
            RepId repId)
        {
            TryDeleteAttribute(
                orgId,
                repId,
                LEGACY_UNITY_VERSION_ATTRIBUTE);
        }

        internal static void TryDeleteLegacyUnityProjectId(
            uint orgId,
            RepId repId)
        {
            TryDeleteAttribute(
                orgId,
                repId,
                LEGACY_UNITY_PROJECT_ID_ATTRIBUTE);
        }

        /// <summary>
        /// Looks up the attribute definition by name and removes it with DeleteAttributeFull. A
        /// missing attribute is a silent no-op, and errors are logged as warnings instead of
        /// thrown.
        /// </summary>
        static void TryDeleteAttribute(
            uint orgId,
            RepId repId,
            string attributeName)
        {
            try
            {
                AttributeInfo attributeInfo = Codice.CM.Data.DataQueryFactory.Get()
                    .GetAttributeInfo(orgId, repId, attributeName);
                if (attributeInfo == null)
                    return;

                Codice.CM.Data.DataStoreFactory.Get().DeleteAttributeFull(
                    orgId,
                    repId,
                    attributeInfo.Id);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Unity project setting {0} cannot be cleaned. Error:{1}{2}{3}",
                    attributeName, ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Only the first realization returned is considered. On false, value is always null:
        /// either nothing came back or the first entry was null.
        /// </summary>
        static bool TryGetAttributeValue(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            string attributeName,
            out string value)
        {
            var objIds = new List<long>(1) { csetZeroObjId };
            var attributeRealizations = Codice.CM.Data.DataQueryFactory.Get()
                .FindAttributeRealizationForObjects(orgId, repId, attributeName, objIds);

            value = null;
            if (attributeRealizations == null || attributeRealizations.Count == 0)
                return false;

            AttributeRealizationInfo ari = attributeRealizations[0];
            if (ari == null)
                return false;

            value = ari.Value;

            return true;
        }

        /// <summary>
        /// Upserts in three cases, all under the organization lock. If the attribute does not
        /// exist, it creates the attribute and then the realization. If the attribute exists but
        /// has no realization for the object, it creates only the realization. Otherwise it updates
        /// the realization with the current system time. The lock keeps two concurrent saves in one
        /// organization from both finding no attribute and both creating it.
        /// </summary>
        static void SaveProjectSettingInAttribute(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            string attributeName,
            string attributeValue,
            SEID author,
            Guid trId)
        {
            mLock.Acquire(orgId);
            try
            {
                AttributeInfo att = Codice.CM.Data.DataQueryFactory.Get()
                    .GetAttributeInfo(orgId, repId, attributeName);

                if (att == null)
                {
                    att = SecurityFactory.GetObjectCreator().CreateAttribute(
                        orgId, repId, attributeName, string.Empty, Guid.NewGuid(), author, trId);

                    SecurityFactory.GetObjectCreator().CreateAttributeRealization(
                        orgId, repId, att.Id, csetZeroObjId, attributeValue, author, trId);
                    return;
                }

                AttributeRealizationInfo ari = Codice.CM.Data.DataQueryFactory.Get()
                    .FindAttributeRealizationForObject(orgId, repId, att.Id, csetZeroObjId);

                if (ari == null)
                {
                    SecurityFactory.GetObjectCreator().CreateAttributeRealization(
                        orgId, repId, att.Id, csetZeroObjId, attributeValue, author, trId);
                    return;
                }

                // An identical stored value skips the update, so re-saving unchanged settings
                // writes nothing.
                if (ari.Value == attributeValue)
                    return;

                Codice.CM.Data.DataStoreFactory.Get().UpdateAttributeRealization(
                    orgId, repId, ari.Id, attributeValue, SystemDateTime.GetDateTime(), trId);
            }
            finally
            {
                mLock.Release(orgId);
            }
        }

        /// <summary>
        /// Takes no lock itself; its only caller holds the organization lock around it. Null
        /// entries in the query result are skipped.
        /// </summary>
        static void DeleteAttributeRealizations(
            uint orgId,
            RepId repId,
            string attribute,
            List<long> objIds)
        {
            List<AttributeRealizationInfo> attributeRealizations =
                Codice.CM.Data.DataQueryFactory.Get().FindAttributeRealizationForObjects(
                    orgId,
                    repId,
                    attribute,
                    objIds);

            if (attributeRealizations == null || attributeRealizations.Count == 0)
                return;

            foreach (var attributeRealization in attributeRealizations)
            {
                if (attributeRealization == null)
                    continue;

                Codice.CM.Data.DataStoreFactory.Get().RemoveAttributeRealization(
                    orgId,
                    repId,
                    attributeRealization.Id);
            }
        }

        /// <summary>
        /// One lock per organization id, shared by SaveProjectSettingInAttribute and
        /// TryCleanStoredUnitySettings.
        /// </summary>
        static readonly ILockPerOrganization mLock = LockPerOrganization.Build(
            "unityprojectsettings");

        static readonly ILog mLog = LogManager.GetLogger("UnityProjectSettings");

        const string UNITY_PROJECTS_ATTRIBUTE = "unity_projects";
        const string LEGACY_UNITY_VERSION_ATTRIBUTE = "unity_version";
        const string LEGACY_UNITY_PROJECT_ID_ATTRIBUTE = "unity_project_id";
    }
}
