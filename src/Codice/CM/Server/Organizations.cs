/*
 * Keeps the server's organization registry: a text file of colon-separated records is parsed into
 * an in-memory store, looked up by name (case-insensitively) or by numeric id, and written back
 * after every change. A single process-wide instance is built lazily from the path in server
 * configuration, and static helpers resolve it to answer type, name and migration questions. Every
 * read and write runs inside RunWithMultifileLock. That method takes a lock: a shared file lock on
 * multi-instance servers, an in-memory lock otherwise. It first reparses the file when the control
 * file reports a reset is needed. Each mutation edits the store, dumps the file through a
 * temporary copy and then signals the control file so other instances reload. Migrating to the
 * unity type renames an organization to its genesis id and keeps the old name as an alias key,
 * which rollback to cloud undoes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.CM.Server
{
    /// <summary>
    /// The interface members are implemented explicitly, so they are reached only through a
    /// reference typed as one of these interfaces, not through an Organizations reference.
    /// </summary>
    public class Organizations :
        IAddOrganization,
        IGetOrganizationName,
        IGetOrganizationId,
        IOrganizationExists,
        IOrganizationMigrated,
        IRenameOrganization,
        IChangeOrganizationType,
        IGetOrganizationStatus,
        IGetOrganizationUnityOrgId,
        IGetBillableOrganizations,
        IChangeOrganizationStatus,
        IChangeOrganizationUnityOrgId,
        IOrganizationChecker,
        IDeleteOrganization,
        IGetOrganizationType
    {
        /// <summary>
        /// Parser reads a member name from the fifth field, ignoring case, and Dump writes the
        /// member name back, so renaming a member changes what the file holds.
        /// </summary>
        public enum Type: byte
        {
            /// <summary>
            /// Cloud is also the fallback when a record has no type field or an unparseable one,
            /// and it is the type of the invalid record returned for failed lookups.
            /// </summary>
            cloud = 0x00,
            unity
        }

        /// <summary>
        /// Id 0 is also the id of OrganizationData.Invalid, and IsInvalid compares ids only, so a
        /// lookup result with id 0 reads as "not found".
        /// </summary>
        public const uint NO_ORGANIZATION = 0;

        /// <summary>
        /// Returns false when organizations are not configured or the id is unknown, because the
        /// invalid record's type is cloud.
        /// </summary>
        public static bool IsUnity(uint orgId)
        {
            return IsOfTypeById(orgId, Type.unity);
        }

        /// <summary>
        /// An unknown id yields the invalid record, whose type is cloud, so this reports true for
        /// it; it reports false only when organizations are not configured or the organization is
        /// unity.
        /// </summary>
        public static bool IsCloud(uint orgId)
        {
            return IsOfTypeById(orgId, Type.cloud);
        }

        /// <summary>
        /// The first call builds the singleton, so this can read the configuration file.
        /// </summary>
        public static bool AreConfigured()
        {
            return GetIfConfigured() != null;
        }

        /// <summary>
        /// Unlike GetIfConfigured, a missing configuration file is an error here, reported with the
        /// configured path.
        /// </summary>
        public static Organizations Get()
        {
            Organizations result = GetIfConfigured();

            if (result != null)
                return result;

            throw new CmException("ORGANIZATIONS_FILE_NOT_FOUND",
                ServerConf.Get().GetOrganizationsConfFilePath());
        }

        public static Organizations GetIfConfigured()
        {
            // The lock makes the lazy build happen once; mbIsInitialized is set even when Build
            // returns null, so a missing file is remembered and not looked for again until
            // ResetAfterTesting clears the flag.
            lock (mInstanceLock)
            {
                if (mbIsInitialized)
                    return mInstance;

                // If Build throws, for example on a duplicate name or id in the file, the flag
                // stays false and the next call tries the build again.
                mInstance = Build(ServerConf.Get().GetOrganizationsConfFilePath());
                mbIsInitialized = true;

                return mInstance;
            }
        }

        /// <summary>
        /// Replaces any existing instance, initialized or not, with one built from the given path;
        /// a missing file leaves a null instance marked as initialized.
        /// </summary>
        public static void InitForTesting(string organizationsConfFilePath)
        {
            lock (mInstanceLock)
            {
                mInstance = Build(organizationsConfFilePath);
                mbIsInitialized = true;
            }
        }

        /// <summary>
        /// Returns the path behind the discarded instance, or null when nothing was initialized or
        /// the build had found no file.
        /// </summary>
        public static string ResetAfterTesting()
        {
            string organizationsFile;

            lock (mInstanceLock)
            {
                if (!mbIsInitialized)
                    return null;

                organizationsFile = mInstance?.mOrganizationsFile;

                mInstance = null;
                mbIsInitialized = false;
            }

            return organizationsFile;
        }

        /// <summary>
        /// A null lookup yields NO_ORGANIZATION instead of failing; with a lookup, an empty or
        /// unknown name throws from GetOrganizationId.
        /// </summary>
        public static uint GetOrganizationIdFromName(
            IGetOrganizationId getOrganizationId,
            string organizationName)
        {
            if (getOrganizationId == null)
                return NO_ORGANIZATION;

            return getOrganizationId.GetOrganizationId(organizationName);
        }

        /// <summary>
        /// Returns the stored unity org id only for unity organizations; unconfigured servers,
        /// unknown ids (whose invalid record is cloud) and cloud organizations all give the empty
        /// string.
        /// </summary>
        public static string GetGenesisOrgIdForUnityOrg(uint orgId)
        {
            Organizations organizations = GetIfConfigured();

            if (organizations == null)
                return string.Empty;

            OrganizationData organizationData = organizations.GetOrganizationDataById(orgId);

            if (organizationData.Type != Type.unity)
                return string.Empty;

            return organizationData.UnityOrgId;
        }

        /// <summary>
        /// An empty registry still reports one id, NO_ORGANIZATION, so callers looping over ids
        /// visit at least one entry. Ids come from the id map, so alias keys of migrated
        /// organizations add no duplicates.
        /// </summary>
        public List<uint> GetAllOrganizationIds()
        {
            return RunWithMultifileLock(() =>
            {
                if (mOrganizations.Count == 0)
                    return new() {NO_ORGANIZATION};

                return mOrganizations.GetIds();
            });
        }

        /// <summary>
        /// Three outcomes: empty for a null lookup or id 0, the UNKNOWN_ORGANIZATION placeholder
        /// when the id is not registered, and the current name otherwise.
        /// </summary>
        public static string GetOrganizationNameFromId(
            IGetOrganizationName getOrganizationName,
            uint organizationId)
        {
            if (getOrganizationName == null ||
                organizationId == NO_ORGANIZATION)
                return string.Empty;

            if (!getOrganizationName.TryGetOrganizationName(organizationId, out string name))
                return Organizations.UnknownOrgName;

            return name;
        }

        /// <summary>
        /// A null lookup or id 0 gives the empty string; otherwise the lookup decides, and this
        /// class also answers empty for unknown ids.
        /// </summary>
        public static string GetOrganizationUnityOrganizationId(
            IGetOrganizationUnityOrgId getOrganizationUnityOrgId,
            uint organizationId)
        {
            if (getOrganizationUnityOrgId == null ||
                organizationId == NO_ORGANIZATION)
                return string.Empty;

            return getOrganizationUnityOrgId.GetUnityOrgId(organizationId);
        }

        public static Organizations BuildForTesting(string organizationsFile)
        {
            return Build(organizationsFile);
        }

        /// <summary>
        /// The existence check and the insertion share one lock acquisition, so two concurrent adds
        /// of the same name cannot both pass the check; the exception is thrown after the lock is
        /// released. New organizations start enabled with no pre-migration name. A duplicate id
        /// makes StoredOrganizations.Add throw before Dump, so the file is not rewritten.
        /// </summary>
        void IAddOrganization.Add(
            uint id,
            string organizationName,
            string unityOrgId,
            Type type)
        {
            if (string.IsNullOrEmpty(organizationName))
                throw new CmException("MISSING_ORGANIZATION");

            bool orgAlreadyExists = RunWithMultifileLock(() =>
            {
                // Matching ignores case and includes alias keys, so "Sales" collides with "sales"
                // and a migrated organization's old name cannot be reused.
                bool orgAlreadyExists = mOrganizations.ExistsWithName(organizationName);

                if (!orgAlreadyExists)
                {
                    mOrganizations.Add(
                        organizationName,
                        new(id, Organizations.Status.Enabled, unityOrgId, type, null));

                    // The file is written before the control file is signalled, so other instances
                    // that reload on the signal read the new content.
                    Parser.Dump(mOrganizationsFile, mOrganizations);
                    NotifyChange(mMultiInstanceControlFile);
                }

                return orgAlreadyExists;
            });

            if (orgAlreadyExists)
            {
                throw new CmException("ORGANIZATION_ALREADY_EXISTS", organizationName);
            }
        }

        /// <summary>
        /// An unknown name comes back as OrganizationData.Invalid, detected by its id of 0. A
        /// pre-migration alias also resolves, giving the migrated organization's id.
        /// </summary>
        uint IGetOrganizationId.GetOrganizationId(string organizationName)
        {
            if (string.IsNullOrEmpty(organizationName))
                throw new CmException("MISSING_ORGANIZATION");

            OrganizationData orgData = GetOrganizationDataByName(organizationName);

            if (orgData.IsInvalid())
                throw new CmException("ORGANIZATION_DOES_NOT_EXIST", organizationName);

            return orgData.Id;
        }

        /// <summary>
        /// Never throws for bad input; orgId is NO_ORGANIZATION on every false return.
        /// </summary>
        bool IGetOrganizationId.TryGetOrganizationId(string organizationName, out uint orgId)
        {
            orgId = NO_ORGANIZATION;

            if (string.IsNullOrEmpty(organizationName))
                return false;

            OrganizationData orgData = GetOrganizationDataByName(organizationName);

            if (orgData.IsInvalid())
                return false;

            orgId = orgData.Id;
            return true;
        }

        /// <summary>
        /// StoredOrganizations.GetName returns null for unknown ids, so a false result leaves
        /// organizationName null.
        /// </summary>
        bool IGetOrganizationName.TryGetOrganizationName(
            uint organizationId,
            out string organizationName)
        {
            organizationName = RunWithMultifileLock(() => mOrganizations.GetName(organizationId));

            return !string.IsNullOrEmpty(organizationName);
        }

        /// <summary>
        /// Same lookup as TryGetOrganizationName, but an unknown id throws instead of returning
        /// false.
        /// </summary>
        string IGetOrganizationName.GetOrganizationName(uint orgId)
        {
            string orgName = RunWithMultifileLock(() => mOrganizations.GetName(orgId));

            if (string.IsNullOrEmpty(orgName))
                throw new CmException("ORGANIZATION_WITH_ID_DOES_NOT_EXIST", orgId);

            return orgName;
        }

        /// <summary>
        /// An empty new name is a silent no-op while an empty current name throws. The file is
        /// rewritten only when the rename took place. When both checks fail, the missing source is
        /// reported rather than the name clash.
        /// </summary>
        void IRenameOrganization.Rename(
            string organizationName,
            string newName)
        {
            if (string.IsNullOrEmpty(organizationName))
                throw new CmException("MISSING_ORGANIZATION");

            if (string.IsNullOrEmpty(newName))
                return;

            RenameResult result = RunWithMultifileLock(() =>
            {
                RenameResult result = mOrganizations.Rename(organizationName, newName);

                if (result.IsSrcOrgMissing || result.DstAlreadyExists)
                    return result;

                Parser.Dump(mOrganizationsFile, mOrganizations);
                NotifyChange(mMultiInstanceControlFile);

                return result;
            });

            if (result.IsSrcOrgMissing)
                throw new CmException("ORGANIZATION_DOES_NOT_EXIST", organizationName);

            if (result.DstAlreadyExists)
                throw new CmException("ORGANIZATION_ALREADY_EXISTS", newName);
        }

        /// <summary>
        /// Migration: the record moves to the key genesisOrgId, its type becomes unity and the old
        /// name is kept as NameBeforeMigration, which UpdateForName also registers as an alias key.
        /// Example: "sales" with id 7 and genesis "g1" ends with keys "g1" and "sales" both holding
        /// {7, unity, "sales"}, and id 7 mapping to "g1". An organization already of unity type
        /// returns its id unchanged, so repeating the call is harmless.
        /// </summary>
        uint IChangeOrganizationType.ToUnity(
            string organizationName,
            string genesisOrgId)
        {
            if (string.IsNullOrEmpty(organizationName))
                throw new CmException("MISSING_ORGANIZATION");

            return RunWithMultifileLock(() =>
            {
                if (!mOrganizations.TryGet(organizationName, out OrganizationData organizationData))
                    throw new CmException("ORGANIZATION_DOES_NOT_EXIST", organizationName);

                if (organizationData.Type == Type.unity)
                    return organizationData.Id;

                // A UnityOrgId recorded earlier must equal the genesis id, while an empty one
                // accepts any; the stored UnityOrgId itself is carried over unchanged, not set to
                // genesisOrgId.
                if (!string.IsNullOrEmpty(organizationData.UnityOrgId) &&
                    organizationData.UnityOrgId != genesisOrgId)
                {
                    throw new CmException("MIGRATED_ORGANIZATION_GENESIS_ID_MISMATCH",
                        genesisOrgId, organizationName, organizationData.UnityOrgId);
                }

                // Renaming first lets Update find the record under its new key. If genesisOrgId is
                // already a key, Rename has changed nothing, so the exception leaves the store and
                // file as they were.
                RenameResult result = mOrganizations.Rename(organizationName, genesisOrgId);

                if (result.DstAlreadyExists)
                    throw new CmException("ORGANIZATION_ALREADY_EXISTS", genesisOrgId);

                // The id is unchanged, so the id map keeps pointing at genesisOrgId. UpdateForName
                // then writes the record under organizationName again, this time as an alias.
                mOrganizations.Update(genesisOrgId, new OrganizationData(
                   organizationData.Id, organizationData.Status, organizationData.UnityOrgId,
                   Type.unity, organizationName));

                Parser.Dump(mOrganizationsFile, mOrganizations);
                NotifyChange(mMultiInstanceControlFile);

                return organizationData.Id;
            });
        }

        /// <summary>
        /// Rollback of a migration, looked up by genesis id. The name must match
        /// NameBeforeMigration with ordinal, case-sensitive comparison, even though key lookups
        /// ignore case. An organization already of cloud type returns its id without any change.
        /// </summary>
        uint IChangeOrganizationType.ToCloud(
            string genesisOrgId,
            string organizationName)
        {
            if (string.IsNullOrEmpty(genesisOrgId))
                throw new CmException("MISSING_ORGANIZATION");

            return RunWithMultifileLock(() =>
            {
                if (!mOrganizations.TryGet(genesisOrgId, out OrganizationData organizationData))
                    throw new CmException("ORGANIZATION_DOES_NOT_EXIST", organizationName);

                if (organizationData.Type == Type.cloud)
                    return organizationData.Id;

                if (string.IsNullOrEmpty(organizationData.NameBeforeMigration))
                    throw new CmException("ROLLBACK_MIGRATED_ORGANIZATION_INVALID", genesisOrgId);

                if (organizationData.NameBeforeMigration != organizationName)
                {
                    throw new CmException("ROLLBACK_MIGRATED_ORGANIZATION_NAME_MISMATCH",
                        genesisOrgId, organizationName, organizationData.NameBeforeMigration);
                }

                // Remove clears the current key, the id entry and the alias key together, which
                // frees the old name and the id so Add can reinsert them. Rename would fail here
                // because the old name is still an alias key.
                mOrganizations.Remove(genesisOrgId);

                // An empty NameBeforeMigration keeps Add from creating an alias key and makes the
                // organization read as not migrated.
                mOrganizations.Add(organizationName, new OrganizationData(
                   organizationData.Id, organizationData.Status, organizationData.UnityOrgId,
                   Type.cloud, string.Empty));

                Parser.Dump(mOrganizationsFile, mOrganizations);
                NotifyChange(mMultiInstanceControlFile);

                return organizationData.Id;
            });
        }

        /// <summary>
        /// An unknown name yields the invalid record's status, the empty string, the same as an
        /// empty name.
        /// </summary>
        string IGetOrganizationStatus.GetStatusByName(string organizationName)
        {
            if (string.IsNullOrEmpty(organizationName))
                return string.Empty;

            OrganizationData orgData = GetOrganizationDataByName(organizationName);

            return orgData.Status;
        }

        /// <summary>
        /// Id 0 reports enabled without a lookup; an unknown nonzero id reports the invalid
        /// record's empty status.
        /// </summary>
        string IGetOrganizationStatus.GetStatusById(uint organizationId)
        {
            if (organizationId == Organizations.NO_ORGANIZATION)
                return Organizations.Status.Enabled;

            OrganizationData orgData = GetOrganizationDataById(organizationId);

            return orgData.Status;
        }

        /// <summary>
        /// Unknown ids give the empty string rather than an error.
        /// </summary>
        string IGetOrganizationUnityOrgId.GetUnityOrgId(uint orgId)
        {
            return RunWithMultifileLock(() =>
            {
                if (mOrganizations.TryGet(orgId, out OrganizationData orgData))
                    return orgData.UnityOrgId;

                return string.Empty;
            });
        }

        /// <summary>
        /// Lists one entry per id and leaves out organizations whose UnityOrgId is empty.
        /// </summary>
        List<BillableOrganization> IGetBillableOrganizations.GetBillableOrganizations()
        {
            return RunWithMultifileLock(() => mOrganizations.GetBillableOrganizations());
        }

        /// <summary>
        /// The nullable result lets the lambda report "not found" through RunWithMultifileLock's
        /// single return value. On false, type is set to cloud only to assign the out parameter.
        /// </summary>
        bool IGetOrganizationType.TryGetOrganizationType(uint orgId, out Type type)
        {
           Type? orgTypeOpt = RunWithMultifileLock<Type?>(() =>
            {
                if (!mOrganizations.TryGet(orgId, out OrganizationData orgData))
                    return null;

                return orgData.Type;
            });

            if (!orgTypeOpt.HasValue)
            {
                type = Type.cloud;
                return false;
            }

            type = orgTypeOpt.Value;
            return true;
        }

        /// <summary>
        /// Name lookup ignores case and also resolves pre-migration alias keys.
        /// </summary>
        bool IGetOrganizationType.TryGetOrganizationType(string organizationName, out Type type)
        {
            Type? orgTypeOpt = RunWithMultifileLock<Type?>(() =>
            {
                if (!mOrganizations.TryGet(organizationName, out OrganizationData orgData))
                    return null;

                return orgData.Type;
            });

            if (!orgTypeOpt.HasValue)
            {
                type = Type.cloud;
                return false;
            }

            type = orgTypeOpt.Value;
            return true;
        }

        /// <summary>
        /// A null new id counts as "no change" and reports success, while an empty string is stored
        /// and drops the organization from the billable list. An unknown name returns false without
        /// writing. Passing an alias works because UpdateForName also refreshes the current-name
        /// key through the id map.
        /// </summary>
        bool IChangeOrganizationUnityOrgId.ChangeUnityOrgId(string organizationName, string newUnityOrgId)
        {
            if (newUnityOrgId == null)
                return true;

            bool result = RunWithMultifileLock(() =>
            {
                if (!mOrganizations.TryGet(organizationName, out OrganizationData orgData))
                    return false;

                mOrganizations.Update(organizationName, new OrganizationData(
                    orgData.Id, orgData.Status, newUnityOrgId, orgData.Type, orgData.NameBeforeMigration));

                Parser.Dump(mOrganizationsFile, mOrganizations);
                NotifyChange(mMultiInstanceControlFile);

                return true;
            });

            return result;
        }

        /// <summary>
        /// Errors come back in errorMessage instead of exceptions. A null or empty target status is
        /// a successful no-op. The target is lowercased before validation, so "Disabled" is
        /// accepted. Allowed moves come from Status.IsValidStatusTransition: enabled to deleting is
        /// refused and must pass through disabled.
        /// </summary>
        bool IChangeOrganizationStatus.TryChangeStatusByOrganizationName(
            string organizationName, string toStatus, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (string.IsNullOrEmpty(toStatus))
                return true;

            toStatus = toStatus.ToLowerInvariant();
            if (!Organizations.Status.IsValid(toStatus))
            {
                errorMessage = "Invalid status: " + toStatus;
                return false;
            }

            ChangeStatusResult result = RunWithMultifileLock(() =>
            {
                if (!mOrganizations.TryGet(organizationName, out OrganizationData orgData))
                    return new ChangeStatusResult(
                        false,
                        $"Organization '{organizationName}' does not exist");

                if (!Organizations.Status.IsValidStatusTransition(orgData.Status, toStatus))
                    return new ChangeStatusResult(
                        false,
                        $"Invalid status transition ({orgData.Status} -> {toStatus}) for organization '{organizationName}'");

                mOrganizations.Update(organizationName, new(
                    orgData.Id, toStatus, orgData.UnityOrgId, orgData.Type, orgData.NameBeforeMigration));

                Parser.Dump(mOrganizationsFile, mOrganizations);
                NotifyChange(mMultiInstanceControlFile);

                return new ChangeStatusResult(true, string.Empty);
            });

            errorMessage = result.ErrorMessage;
            return result.Success;
        }

        /// <summary>
        /// Same validation and result shape as the by-name variant. Update(uint) resolves the
        /// current name through the id map, and UpdateForName refreshes any alias key too.
        /// </summary>
        bool IChangeOrganizationStatus.TryChangeStatusByOrganizationId(
            uint organizationId, string toStatus, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (string.IsNullOrEmpty(toStatus))
                return true;

            toStatus = toStatus.ToLowerInvariant();
            if (!Organizations.Status.IsValid(toStatus))
            {
                errorMessage = "Invalid status: " + toStatus;
                return false;
            }

            ChangeStatusResult result = RunWithMultifileLock(() =>
            {
                if (!mOrganizations.TryGet(organizationId, out OrganizationData orgData))
                    return new ChangeStatusResult(
                        false,
                        $"Organization with ID '{organizationId}' does not exist");

                if (!Organizations.Status.IsValidStatusTransition(orgData.Status, toStatus))
                    return new ChangeStatusResult(
                        false,
                        $"Invalid status transition ({orgData.Status} -> {toStatus}) for organization with ID '{organizationId}'");

                mOrganizations.Update(organizationId, new(
                    orgData.Id, toStatus, orgData.UnityOrgId, orgData.Type, orgData.NameBeforeMigration));

                Parser.Dump(mOrganizationsFile, mOrganizations);
                NotifyChange(mMultiInstanceControlFile);

                return new ChangeStatusResult(true, string.Empty);
            });

            errorMessage = result.ErrorMessage;
            return result.Success;
        }

        /// <summary>
        /// Empty and unknown names are ignored without error; the file is rewritten only when a key
        /// was removed.
        /// </summary>
        void IDeleteOrganization.DeleteByOrganizationName(string organizationName)
        {
            if (String.IsNullOrEmpty(organizationName))
                return;

            RunWithMultifileLock(() =>
            {
                if (!mOrganizations.Remove(organizationName))
                    return false;

                Parser.Dump(mOrganizationsFile, mOrganizations);
                NotifyChange(mMultiInstanceControlFile);

                return true;
            });
        }

        /// <summary>
        /// Removing through the current name taken from the id map clears that name, the id entry
        /// and any alias key.
        /// </summary>
        void IDeleteOrganization.DeleteByOrganizationId(uint organizationId)
        {
            if (organizationId == NO_ORGANIZATION)
                return;

            RunWithMultifileLock(() =>
            {
                string orgName = mOrganizations.GetName(organizationId);

                if (string.IsNullOrEmpty(orgName))
                    return false;

                if (!mOrganizations.Remove(orgName))
                    return false;

                Parser.Dump(mOrganizationsFile, mOrganizations);
                NotifyChange(mMultiInstanceControlFile);
                return true;
            });
        }

        /// <summary>
        /// Matching ignores case and includes pre-migration alias keys.
        /// </summary>
        bool IOrganizationExists.ExistsWithName(string organizationName)
        {
            return RunWithMultifileLock(() => { return mOrganizations.ExistsWithName(organizationName); });
        }

        bool IOrganizationExists.ExistsWithId(uint organizationId)
        {
            return RunWithMultifileLock(() => { return mOrganizations.ExistsWithId(organizationId); });
        }

        /// <summary>
        /// True only when the name given is the alias of a unity organization. Asking with the
        /// genesis id returns false because NameBeforeMigration differs from it. The final == is
        /// case-sensitive, so an alias spelled with different casing finds the record but still
        /// returns false.
        /// </summary>
        bool IOrganizationMigrated.IsMigrated(string organizationName)
        {
            return RunWithMultifileLock(() =>
                mOrganizations.TryGet(organizationName, out OrganizationData orgData) &&
                !string.IsNullOrEmpty(orgData.NameBeforeMigration) &&
                orgData.Type == Type.unity &&
                orgData.NameBeforeMigration == organizationName);
        }

        /// <summary>
        /// The exception is built under the lock and thrown after release; only an enabled
        /// organization returns normally.
        /// </summary>
        void IOrganizationChecker.CheckOrganization(string organization)
        {
            if (string.IsNullOrEmpty(organization))
                throw new CmException("ORGANIZATION_IS_MISSING");

            CmException ex = RunWithMultifileLock(() =>
            {
                if (!mOrganizations.TryGet(organization, out OrganizationData orgData))
                    return new CmException("ORGANIZATION_DOES_NOT_EXIST", organization);

                return BuildStatusException(organization, orgData.Status);
            });

            if (ex != null)
                throw ex;
        }

        /// <summary>
        /// Returns Invalid (id 0, empty status, cloud) instead of failing; callers test it with
        /// IsInvalid or read its defaults directly.
        /// </summary>
        OrganizationData GetOrganizationDataByName(string organizationName)
        {
            return RunWithMultifileLock(() =>
            {
                if (!mOrganizations.TryGet(organizationName, out OrganizationData orgData))
                    return OrganizationData.Invalid;

                return orgData;
            });
        }

        OrganizationData GetOrganizationDataById(uint organizationId)
        {
            return RunWithMultifileLock(() =>
            {
                if (!mOrganizations.TryGet(organizationId, out OrganizationData orgData))
                    return OrganizationData.Invalid;

                return orgData;
            });
        }

        /// <summary>
        /// Touched only inside RunWithMultifileLock, or inside Build while the new instance's lock
        /// is held.
        /// </summary>
        readonly StoredOrganizations mOrganizations = new();

        /// <summary>
        /// The freshness check, any reload and the action all run under one acquisition. The action
        /// therefore works on reloaded data, and its Dump and NotifyChange finish before the next
        /// holder gets in. On single-instance servers the control file is null and no reload
        /// happens. The lock is released in finally even when the action throws, and the exception
        /// reaches the caller.
        /// </summary>
        T RunWithMultifileLock<T>(Func<T> action)
        {
            mOrganizationsLock.Acquire();
            try
            {
                if (!IsUpToDate(mMultiInstanceControlFile))
                {
                    // A reload clears the store and reparses the whole file; in-memory state that
                    // was not dumped would be lost, which is why every mutation dumps before the
                    // lock is released.
                    ReloadOrganizations(mOrganizationsFile, mOrganizations, mMultiInstanceControlFile);
                }

                return action();
            }
            finally
            {
                mOrganizationsLock.Release();
            }
        }

        /// <summary>
        /// Logs and returns null when the file is missing. Multi-instance servers get a control
        /// file and a file lock on shared-folder paths; other servers get no control file and an
        /// in-memory lock.
        /// </summary>
        static Organizations Build(string organizationsFile)
        {
            if (!File.Exists(organizationsFile))
            {
                mLog.ErrorFormat(
                    "Organizations configuration file '{0}' does not exist!", organizationsFile ?? string.Empty);
                return null;
            }

            mLog.InfoFormat(
                "Initializing organizations config from '{0}'", organizationsFile);

            var multiInstanceControlFile = !ServerConf.Get().IsMultiInstanceServer() ? null : 
                new MultiInstanceResetControlFile(
                    ShareFolder.Get().GetControlPathForCache(
                        Organizations.NO_ORGANIZATION, "organizations_conf"));

            var lockFile = ServerConf.Get().IsMultiInstanceServer() ?
                new MultiInstanceLock(
                    ShareFolder.Get().GetServerLockPathForObject("organizations_conf")) :
                (ILock)new StandardMemoryLock();

            var organizations = new Organizations(
                organizationsFile,
                lockFile,
                multiInstanceControlFile);

            // Parsing runs under the new instance's lock, so on a multi-instance server it is
            // serialized with writers on other instances. If Parse throws, the lock is still
            // released and the exception leaves Build.
            organizations.mOrganizationsLock.Acquire();
            try
            {
                Parser.Parse(organizationsFile, organizations.mOrganizations);
                NotifyChange(organizations.mMultiInstanceControlFile);
                return organizations;
            }
            finally
            {
                organizations.mOrganizationsLock.Release();
            }
        }

        /// <summary>
        /// Maps a stored status to the exception that blocks use of the organization, or null for
        /// enabled. Unknown strings get the generic invalid-status exception. Parser and the status
        /// changers only store valid values, and the other mutations copy an existing one.
        /// </summary>
        internal static CmException BuildStatusException(string organization, string status)
        {
            return status switch
            {
                Organizations.Status.Enabled => null,
                Organizations.Status.Disabled
                    => new CmException("ORGANIZATION_IS_DISABLED", organization),
                Organizations.Status.Deleting
                    => new CmException("ORGANIZATION_IS_DELETING", organization),
                Organizations.Status.Migrating
                    => new CmException("ORGANIZATION_IS_MIGRATING", organization),
                Organizations.Status.Migrated
                    => new CmOrganizationMigratedException(organization),
                _ => new CmException("ORGANIZATION_INVALID_STATUS", status, organization)
            };
        }

        /// <summary>
        /// True only for unity organizations with a pre-migration name; unity organizations without
        /// one, such as records loaded without a sixth field, report false. Unconfigured servers
        /// and unknown ids report false.
        /// </summary>
        internal static bool IsUnityMigrated(uint orgId)
        {
            Organizations organizations = GetIfConfigured();

            if (organizations == null)
                return false;

            OrganizationData organizationData = organizations.GetOrganizationDataById(orgId);

            if (organizationData.Type != Type.unity)
                return false;

            return !string.IsNullOrEmpty(organizationData.NameBeforeMigration);
        }

        /// <summary>
        /// Shared by IsUnity and IsCloud; the outcome for unknown ids depends on the invalid record
        /// being cloud.
        /// </summary>
        static bool IsOfTypeById(uint orgId, Type type)
        {
            Organizations organizations = GetIfConfigured();

            if (organizations == null)
                return false;

            OrganizationData organizationData = organizations.GetOrganizationDataById(orgId);

            return organizationData.Type == type;
        }

        /// <summary>
        /// Private, so Build is the only way to create an instance.
        /// </summary>
        Organizations(
            string organizationsFile,
            ILock organizationsLock,
            MultiInstanceResetControlFile multiIntanceControlFile)
        {
            mOrganizationsFile = organizationsFile;
            mOrganizationsLock = organizationsLock;
            mMultiInstanceControlFile = multiIntanceControlFile;
        }

        readonly ILock mOrganizationsLock;
        readonly string mOrganizationsFile;
        /// <summary>
        /// Null on single-instance servers; IsUpToDate and NotifyChange both treat null as "nothing
        /// to do".
        /// </summary>
        readonly MultiInstanceResetControlFile mMultiInstanceControlFile;

        /// <summary>
        /// Guards mInstance and mbIsInitialized only; the store itself is guarded by each
        /// instance's mOrganizationsLock.
        /// </summary>
        static readonly object mInstanceLock = new();
        static readonly ILog mLog = LogManager.GetLogger("Organizations");
        /// <summary>
        /// Separates "not built yet" from "built, but the file was missing", since mInstance is
        /// null in both cases.
        /// </summary>
        static bool mbIsInitialized = false;
        static Organizations mInstance;

        const string UnknownOrgName = "UNKNOWN_ORGANIZATION";

        /// <summary>
        /// Status holds one of the Status constants, or the empty string in Invalid.
        /// NameBeforeMigration is null or empty for organizations that were never migrated: null
        /// when parsed from a line without a sixth field, empty after Dump writes it back.
        /// </summary>
        readonly struct OrganizationData
        {
            internal readonly uint Id;
            internal readonly string Status;
            internal readonly string UnityOrgId;
            internal readonly Type Type;
            internal readonly string NameBeforeMigration;

            internal OrganizationData(
                uint id,
                string status,
                string unityOrgId,
                Type type,
                string nameBeforeMigration)
            {
                Id = id;
                Status = status;
                UnityOrgId = unityOrgId;
                Type = type;
                NameBeforeMigration = nameBeforeMigration;
            }

            /// <summary>
            /// Decided by the id alone, so any record with id 0 counts as invalid.
            /// </summary>
            internal bool IsInvalid()
            {
                return Id == OrganizationData.Invalid.Id;
            }

            internal static readonly OrganizationData Invalid = new(0, string.Empty, string.Empty, Type.cloud, null);
        }

        /// <summary>
        /// The two flags are computed independently, so both can be true at once.
        /// </summary>
        struct RenameResult
        {
            internal readonly bool IsSrcOrgMissing;
            internal readonly bool DstAlreadyExists;

            internal RenameResult(bool isSrcOrgMissing, bool dstAlreadyExists)
            {
                IsSrcOrgMissing = isSrcOrgMissing;
                DstAlreadyExists = dstAlreadyExists;
            }
        }

        /// <summary>
        /// Carries the outcome and message out of the lock so the caller can set its out parameter.
        /// </summary>
        struct ChangeStatusResult
        {
            internal readonly bool Success;
            internal readonly string ErrorMessage;

            internal ChangeStatusResult(bool success, string errorMessage)
            {
                Success = success;
                ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// Record format, one per line: name:id[:status[:unityOrgId[:type[:nameBeforeMigration]]]].
        /// Example: "sales:7" loads as enabled, empty unity org id, cloud, null pre-migration name.
        /// Dump then writes "sales:7:enabled::cloud:", which reads back with an empty pre-migration
        /// name instead of null.
        /// </summary>
        static class Parser
        {
            internal static void Parse(
                string filePath,
                StoredOrganizations organizations)
            {
                mLog.InfoFormat(
                    "Parsing organization config from '{0}'", filePath);

                // The whole file is read at once as UTF-8.
                string[] lines = File.ReadAllLines(filePath, System.Text.Encoding.UTF8);

                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();

                    if (string.IsNullOrEmpty(trimmedLine))
                        continue;

                    // Splitting on ':' means no field can hold a colon; fields after the sixth are
                    // ignored.
                    string[] orgValues = trimmedLine.Split(':');

                    if (orgValues.Length < 2)
                    {
                        mLog.WarnFormat(
                            "Unable to parse organization line '{0}': too few entries. Skipping...",
                            trimmedLine);

                        continue;
                    }

                    // Ids that are not numbers or do not fit a uint skip the line with a warning.
                    if (!uint.TryParse(orgValues[1], out uint organizationId))
                    {
                        mLog.WarnFormat(
                            "Unable to parse organization line '{0}: can't parse '{1}' to a number. Skipping...",
                            line, orgValues[1]);

                        continue;
                    }

                    string orgName = orgValues[0].Trim();
                    // A missing status defaults to enabled; a present one is trimmed and
                    // lowercased before validation.
                    string status = orgValues.Length > 2 ? orgValues[2].Trim().ToLowerInvariant() : Organizations.Status.Enabled;
                    if (!Organizations.Status.IsValid(status))
                    {
                        mLog.WarnFormat(
                            "Status '{0}' in line '{1}' isn't valid. Using '{2}' as default.",
                            orgValues[2], line, Organizations.Status.Enabled);

                        status = Organizations.Status.Enabled;
                    }

                    string unityOrgId = orgValues.Length > 3 ? orgValues[3].Trim() : string.Empty;

                    Type type = Type.cloud;
                    // Enum.TryParse ignores case here and also accepts numeric text, such as "1"
                    // for unity.
                    if (orgValues.Length > 4 && !Enum.TryParse(orgValues[4].Trim(), true, out type))
                    {
                        mLog.WarnFormat(
                            "Type in line '{0}' isn't valid. Using '{1}' as default.",
                            line, Type.cloud);

                        type = Type.cloud;
                    }

                    // Left null when absent; both null and empty count as not migrated because
                    // callers test with IsNullOrEmpty.
                    string nameBeforeMigration = null;
                    if (orgValues.Length > 5)
                        nameBeforeMigration = orgValues[5].Trim();

                    // A duplicate name or id makes Add throw, which ends the parse with the store
                    // partly filled and the exception leaving Parse.
                    organizations.Add(
                        orgName,
                        new(organizationId, status, unityOrgId, type, nameBeforeMigration));
                }
            }

            /// <summary>
            /// Lines go to a .tmp sibling first, so a failure while writing leaves the existing
            /// file as it was. Alias keys are skipped by GetLines, so each organization is written
            /// once.
            /// </summary>
            internal static void Dump(string filePath, StoredOrganizations organizations)
            {
                mLog.InfoFormat("Dumping organization config to '{0}'", filePath);

                string tempFile = filePath + ".tmp";

                File.WriteAllLines(tempFile, organizations.GetLines(), System.Text.Encoding.UTF8);
                if (File.Exists(filePath))
                    File.Delete(filePath);

                File.Move(tempFile, filePath);
            }
        }

        /// <summary>
        /// These are the exact strings stored in the file; callers lowercase input before
        /// comparing.
        /// </summary>
        public static class Status
        {
            public const string Enabled = "enabled";
            public const string Disabled = "disabled";
            public const string Deleting = "deleting";
            public const string Migrating = "migrating";
            public const string Migrated = "migrated";

            /// <summary>
            /// Plain == comparison is case-sensitive, so "Enabled" is not valid until lowercased.
            /// </summary>
            public static bool IsValid(string status)
            {
                return status == Enabled ||
                       status == Disabled ||
                       status == Deleting ||
                       status == Migrating ||
                       status == Migrated;
            }

            /// <summary>
            /// Staying in the same status is always allowed, and an unknown fromStatus allows
            /// nothing. Examples: enabled to deleting is refused (disable first), migrated to
            /// enabled is allowed, and migrating cannot return to enabled without reaching
            /// migrated.
            /// </summary>
            public static bool IsValidStatusTransition(string fromStatus, string toStatus)
            {
                switch (fromStatus)
                {
                    case Enabled:
                        if (toStatus == Enabled || toStatus == Disabled ||
                            toStatus == Migrating || toStatus == Migrated)
                            return true;
                        break;

                    case Disabled:
                        if (toStatus == Disabled || toStatus == Enabled || toStatus == Deleting)
                            return true;
                        break;

                    case Migrating:
                        if (toStatus == Migrating || toStatus == Migrated)
                            return true;
                        break;

                    case Migrated:
                        if (toStatus == Enabled || toStatus == Migrated)
                            return true;
                        break;

                    // There is no path to leave the destroying status
                    case Deleting:
                        if (toStatus == Deleting)
                            return true;
                        break;
                }

                return false;
            }
        }

        /// <summary>
        /// Two maps are kept in step. mOrganizations maps names to records; a migrated organization
        /// appears under both its current name and its pre-migration alias. mOrgNamesById maps each
        /// id to the current name only.
        /// </summary>
        class StoredOrganizations
        {
            /// <summary>
            /// Counts name keys, aliases included, so it can exceed the number of organizations; it
            /// is only used here to test for emptiness.
            /// </summary>
            internal int Count { get { return mOrganizations.Count; } }

            internal List<uint> GetIds()
            {
                return new(mOrgNamesById.Keys);
            }

            /// <summary>
            /// Walks the id map so each organization appears once even when it also has an alias
            /// key.
            /// </summary>
            internal List<BillableOrganization> GetBillableOrganizations()
            {
                var result = new List<BillableOrganization>(mOrgNamesById.Count);

                var keyValue = mOrgNamesById.GetEnumerator();
                while (keyValue.MoveNext())
                {
                    if (!mOrganizations.TryGetValue(
                            keyValue.Current.Value, out OrganizationData orgData))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(orgData.UnityOrgId))
                        continue;

                    result.Add(
                        new BillableOrganization(
                            keyValue.Current.Key, orgData.UnityOrgId, orgData.Type));
                }

                return result;
            }

            /// <summary>
            /// Includes alias keys, so a migrated organization contributes two names.
            /// </summary>
            internal IList<string> GetNames()
            {
                return new List<string>(mOrganizations.Keys);
            }

            internal bool ExistsWithName(string name)
            {
                return mOrganizations.ContainsKey(name);
            }

            internal bool ExistsWithId(uint orgId)
            {
                return mOrgNamesById.ContainsKey(orgId);
            }

            internal string GetName(uint orgId)
            {
                if (!mOrgNamesById.TryGetValue(orgId, out string orgName))
                    return null;

                return orgName;
            }

            internal bool TryGet(string name, out OrganizationData data)
            {
                return mOrganizations.TryGetValue(name, out data);
            }

            /// <summary>
            /// Two steps: the id gives the current name, and the name gives the record; data stays
            /// Invalid when the id is unknown.
            /// </summary>
            internal bool TryGet(uint orgId, out OrganizationData data)
            {
                data = OrganizationData.Invalid;

                if (!mOrgNamesById.TryGetValue(orgId, out string orgName))
                    return false;

                return TryGet(orgName, out data);
            }

            internal void Clear()
            {
                mOrganizations.Clear();
                mOrgNamesById.Clear();
            }

            /// <summary>
            /// The name goes in first; if the id is already taken the name is removed again and the
            /// exception rethrown, keeping both maps consistent. A duplicate name throws before
            /// anything changes.
            /// </summary>
            internal void Add(string organizationName, OrganizationData organizationData)
            {
                mOrganizations.Add(organizationName, organizationData);
                try
                {
                    mOrgNamesById.Add(organizationData.Id, organizationName);
                }
                catch
                {
                    mOrganizations.Remove(organizationName);
                    throw;
                }

                if (!string.IsNullOrEmpty(organizationData.NameBeforeMigration))
                    mOrganizations.Add(organizationData.NameBeforeMigration, organizationData);
            }

            /// <summary>
            /// Both checks run before any change. On success the record moves to the new key and
            /// the id points to it; the alias key is left untouched. Keys ignore case, so renaming
            /// "sales" to "Sales" reports DstAlreadyExists.
            /// </summary>
            internal RenameResult Rename(string oldName, string newName)
            {
                bool dstAlreadyExists = mOrganizations.ContainsKey(newName);

                bool isSrcOrgMissing = !mOrganizations.TryGetValue(
                    oldName, out OrganizationData orgData);

                if (!isSrcOrgMissing && !dstAlreadyExists)
                {
                    mOrganizations.Remove(oldName);
                    mOrganizations.Add(newName, orgData);
                    mOrgNamesById[orgData.Id] = newName;
                }

                return new RenameResult(isSrcOrgMissing, dstAlreadyExists);
            }

            /// <summary>
            /// The name must exist, since the indexer throws otherwise. The id map is only
            /// rewritten when the incoming id differs from the stored one; the callers in this
            /// class pass the existing id.
            /// </summary>
            internal void Update(string organizationName, OrganizationData organizationData)
            {
                uint id = mOrganizations[organizationName].Id;

                if (id != organizationData.Id)
                {
                    mOrgNamesById.Remove(id);
                    mOrgNamesById[organizationData.Id] = organizationName;
                }

                UpdateForName(organizationName, organizationData);
            }

            /// <summary>
            /// An unknown id is ignored silently.
            /// </summary>
            internal void Update(uint organizationId, OrganizationData organizationData)
            {
                if (!mOrgNamesById.TryGetValue(organizationId, out string organizationName))
                    return;

                UpdateForName(organizationName, organizationData);
            }

            /// <summary>
            /// Fields are written in the order Parser reads them, and null fields become empty. An
            /// alias key is recognized by being equal to its record's NameBeforeMigration and is
            /// skipped. Example: "g1" migrated from "sales" writes "g1:7:enabled::unity:sales" and
            /// skips "sales".
            /// </summary>
            internal IEnumerable<string> GetLines()
            {
                foreach ((string name, OrganizationData data) in mOrganizations)
                {
                    if (name == data.NameBeforeMigration)
                        continue;

                    yield return string.Format(
                        "{0}:{1}:{2}:{3}:{4}:{5}",
                        name,
                        data.Id,
                        data.Status,
                        data.UnityOrgId,
                        data.Type,
                        data.NameBeforeMigration);
                }
            }

            /// <summary>
            /// Example from ToUnity: the old record has no pre-migration name and the new one has
            /// "sales". "sales" is not a key after the rename, so there is no clash. The "g1" key
            /// is written, nothing old is removed, and "sales" is added as the alias.
            /// </summary>
            void UpdateForName(string organizationName, OrganizationData organizationData)
            {
                OrganizationData oldOrgData = mOrganizations[organizationName];

                // A changed pre-migration name must not already be a key, so an alias can never
                // overwrite another organization's record.
                bool hasSameNameBeforeMigration =
                    oldOrgData.NameBeforeMigration == organizationData.NameBeforeMigration;

                if (!hasSameNameBeforeMigration &&
                    mOrganizations.ContainsKey(organizationData.NameBeforeMigration))
                {
                    throw new CmException(
                        "ORGANIZATION_ALREADY_EXISTS",
                        organizationData.NameBeforeMigration);
                }

                // OrganizationData is a struct, so each key holds its own copy. The current-name
                // key and the alias key are both refreshed here.
                mOrganizations[organizationName] = organizationData;

                // Called with an alias, this is the step that reaches the current-name key.
                if (mOrgNamesById.TryGetValue(organizationData.Id, out string currentName))
                    mOrganizations[currentName] = organizationData;

                // A replaced alias is dropped so the old name stops resolving to this
                // organization.
                if (!hasSameNameBeforeMigration &&
                    !string.IsNullOrEmpty(oldOrgData.NameBeforeMigration))
                    mOrganizations.Remove(oldOrgData.NameBeforeMigration);

                if (!string.IsNullOrEmpty(organizationData.NameBeforeMigration))
                    mOrganizations[organizationData.NameBeforeMigration] = organizationData;
            }

            /// <summary>
            /// Removes the given key, the record's id entry and its alias key; returns false
            /// without changes when the key is absent.
            /// </summary>
            public bool Remove(string organizationName)
            {
                if (!mOrganizations.ContainsKey(organizationName))
                    return false;

                OrganizationData organizationData = mOrganizations[organizationName];

                mOrganizations.Remove(organizationName);
                mOrgNamesById.Remove(organizationData.Id);

                if (!string.IsNullOrEmpty(organizationData.NameBeforeMigration))
                    mOrganizations.Remove(organizationData.NameBeforeMigration);

                return true;
            }

            /// <summary>
            /// Name keys ignore case; the ordinal comparer avoids culture-dependent casing rules.
            /// </summary>
            readonly Dictionary<string, OrganizationData> mOrganizations = new(StringComparer.OrdinalIgnoreCase);
            readonly Dictionary<uint, string> mOrgNamesById = new();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool IsUpToDate(MultiInstanceResetControlFile controlFile)
        {
            // A null control file means a single-instance server, which never needs a reload.
            return controlFile == null || !controlFile.IsResetNeeded();
        }

        /// <summary>
        /// Only reached when the control file is not null, because IsUpToDate returns true for null
        /// and skips the reload.
        /// </summary>
        static void ReloadOrganizations(
            string organizationsFile,
            StoredOrganizations organizations,
            MultiInstanceResetControlFile controlFile)
        {
            organizations.Clear();
            Parser.Parse(organizationsFile, organizations);
            controlFile.NotifyReset();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void NotifyChange(MultiInstanceResetControlFile controlFile)
        {
            // Single-instance servers have no other instances to tell, so there is nothing to
            // signal.
            if (controlFile == null)
                return;

            controlFile.NotifyReset();
        }
    }
}
