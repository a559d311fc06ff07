/*
 * Maps keys of the Name enum to text read from the "clientcommon" localization file for a chosen
 * language, and falls back to the member's own name when no text is found. SetLanguage stores the
 * language and drops the cached translator. The first lookup after that builds a new translator
 * through GetTranslator, and later lookups reuse it. ConvertLegacyResxKeyToName turns an
 * upper-case underscore key into the matching enum member, so exception messages built from such
 * keys can be looked up here. The language and the translator are static, shared by every caller
 * in the process.
 */
using System;
using System.Globalization;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    /// <summary>
    /// Has only static members: the shared language, the cached translator, the key enum and the
    /// lookup methods.
    /// </summary>
    public class ClientCommonLocalization
    {
        /// <summary>
        /// Each member is the lookup key for one translated string, and its spelling matters twice.
        /// GetString returns the member name as the text when no translation exists.
        /// ConvertLegacyResxKeyToName can only reach a member whose name equals a title-cased
        /// legacy key with its underscores removed, so renaming a member breaks any legacy key that
        /// mapped to it.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        public enum Name
        {
            AddedItemCannotBeLocked,
            AdminReadonlyNotSupported,
            AttNameField,
            BisyncMissingChangesPull,
            BisyncMissingSubmoduleConfiguration,
            BisyncMissingSubmoduleTarget,
            BisyncMissingXlinkedCset,
            BothDirectoriesMustBeOnSameMountToMove,
            BrNameField,
            BranchDoesnotexist,
            BranchOrMarkerChangesetDoesntexist,
            BranchParentDoesnotexist,
            BusyWorkspace,
            CannotDoChangeEditedXlink,
            CannotDoChangeReadonlyXlink,
            CannotDoChangeUnresolvedXlink,
            CannotEditXlinkRoot,
            CannotIncomingChangesMergeInProgress,
            CannotIncomingChangesMergePendingToConfirm,
            CannotMergeConflictMarkersPending,
            CannotMergeIncomingChangesInProgress,
            CannotMergeMergeInProgress,
            CannotMergetoWithConflicts,
            /// <summary>
            /// The key CANNOT_PERFORM_PARTIAL_CHECKIN, raised by
            /// CannotPerformPartialCheckinException, converts to this member.
            /// CANNOT_PERFORM_PARTIAL_UNDO reaches the next one in the same way.
            /// </summary>
            CannotPerformPartialCheckin,
            CannotPerformPartialUndo,
            CannotSwitchCloudWorkspaceToDifferentRepository,
            CannotSwitchWithPendingChanges,
            CannotUpdateWithPendingChanges,
            /// <summary>
            /// Reached from the key CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES, which
            /// CannotUpdateWithPendingChangesException raises. The similarly named
            /// CannotUpdateWithPendingChanges member is not what that exception resolves to.
            /// </summary>
            CannotUpdateWorkspaceContainsChanges,
            CantArchiveAnAlreadyArchivedRevision,
            CantArchiveCheckedoutrev,
            CantArchiveDirectory,
            CantArchiveFromDifferentRepositories,
            CantDiffBranchNoParent,
            CantGetBranchHistoryNoParent,
            CantDiffCsetNoParent,
            CantEditAndDeleteReview,
            CantFindDataForArchived,
            CantRenameElementAlreadyExist,
            CantRestoreNonArchivedData,
            CantRevertToDifferentItem,
            CantSetAclOnChangesets,
            CantSetAclOnItems,
            CantSetAclOnRevisions,
            CantSetAclOnShelvesets,
            CantSetAclOnWorkspaces,
            CantUpdateBaseChangesetBranchWithRevisions,
            ChangeMustBeSelected,
            ChangeRequestAlreadyApplied,
            ChangeRequestNotApplied,
            ChangeRequestNotUnapplied,
            ChangelistAddtoBuiltinmergeEx,
            ChangelistAlreadyExist,
            ChangelistCannotDeleteBuiltinEx,
            ChangelistCannotEditBuiltinEx,
            ChangelistCannotShowBuiltinEx,
            ChangelistCorruptedStorageFile,
            ChangelistDeletefromBuiltinEx,
            ChangelistInvalidName,
            ChangelistNotFound,
            ChangesetMoveRepositoryMismatch,
            ChangesetNotInReviewRepository,
            ChangesetNotInReviewedBranch,
            ChangesetNotReviewTarget,
            ChangetNotLoadOnConf,
            CheckinTooManyIgnoredErrors,
            CherryPick,
            ClientconfWithErrors,
            CloakedCannotBeDeleted,
            CloakedDstCannotBeMoved,
            CloakedSrcCannotBeMoved,
            CloudEditionInvalidCredentials,
            CmdBadPosition,
            CmdErrorInvalidWebtriggerUri,
            CmdErrorNoSuchChangeset,
            CodeReviewStatusRequiresReviewers,
            CommentChangesetRequiresPath,
            CommentField,
            CommentGuidRequired,
            CommentLineMustBePositive,
            CommentLineOperatorNotSupported,
            CommentLineRequiresPath,
            CommentNotChangeRequest,
            CommentPathAndRevisionAreExclusive,
            CommentPathNotFoundInScope,
            CommentPathRequiresLine,
            CommentsfileNotFound,
            CommentsfileStdinNotAvailable,
            CommentTypeRequiresPath,
            CompMethodError,
            ConflictMarkersFileNotPending,
            CorruptConfigurationFile,
            CsetTreeCannotBeLoaded,
            DaysAgo,
            OneDayAgo,
            DestinationField,
            DestinationMustBeCheckedin,
            DifferentRepositoryBrSpecs,
            DifferentRepositoryCsSpecs,
            DifftoolsUncorrectDefined,
            SpreadsheetcompareFailed,
            DirConflictsCannotBeApplied,
            DiscardedDeletedWithDiscardedMoved,
            DmnotavailableWithDir,
            DuplicatedBrSpecified,
            DuplicatedItemOnWk,
            EmptyNameList,
            EncodingError,
            ErrorAclNoPermissions,
            ErrorAclNoSuchPermission,
            ErrorAclNoSuchUserOrGroup,
            ErrorAclNoSuchUserOrGroupSpecified,
            ErrorAclWrongBranchesArg,
            ErrorArchiveCantRetrieveData,
            ErrorArchiveCantRetrievePurgedData,
            ErrorAttrValueFileNotFound,
            ErrorAttrValueFileTooLong,
            ErrorCannotRenameDynamicWk,
            ErrorClientconfignotfound,
            ErrorDiffType,
            ErrorEmptySelector,
            ErrorInvalidPath,
            ErrorMoveSrcDstEqual,
            ErrorNoRepositoriesFound,
            ErrorPartialConfigureChangeCannotApply,
            ErrorPartialConfigurePathNotFound,
            ErrorPartialConfigureWrongFormat,
            ErrorReplicatePackageDoesntExist,
            ErrorSyncNoAuthorPermission,
            ErrorTwoCsetWithPathDiff,
            ErrorUpdateTrailingDots,
            ExpansionRulesHeader,
            FailConnectionServer,
            FastUpdCloakedError,
            FastUpdConflictsError,
            FastUpdPendingChangesError,
            FastUpdPendingMergesError,
            FastUpdateApplyChangesError,
            FieldTooLong,
            FieldEmpty,
            FileTypesFileNotFound,
            FindNeedRepositories,
            FormatterError,
            GameuiCiInsideUnresolvedXlinkNotAllowed,
            GameuiCoBrMissingXlink,
            GameuiCoBrUnresolvedXlink,
            GenericError,
            GetRevisionDirectoryNotSupported,
            /// <summary>
            /// Title-casing runs on a fully lower-cased key, so it can't produce inner capitals
            /// such as "SSO". GETTING_SSO_PROVIDERS would become "GettingSsoProviders", which
            /// doesn't match, so this member is reachable only by passing the enum value directly.
            /// </summary>
            GettingSSOProviders,
            GluonPartialUpdateToDifferentBranch,
            HoursAgo,
            OneHourAgo,
            IncomingChangesCannotCalculateMerge,
            IncomingChangesCloakedCheckoutsNotSupported,
            IncomingChangesDontMerge,
            IncomingChangesNotSupported,
            IncomingChangesReadonlyXlinksNotSupported,
            IncomingWxlinkBackwardEditionNotSupported,
            IncomingChangesSubbranchesNotSupported,
            ShowHiddenBranchesNotSupported,
            IncompatibleCmdOptions,
            IncorrecBrspec,
            IncorrectCiDateFormat,
            IncorrectExtensionConfiguration,
            IncorrectExtensionConfigurationParameter,
            IncorrectSelector,
            IncorrectSelectorErrorMultiplePathsForRep,
            IncorrectSelectorMultipleRules,
            IncorrectSelectorNoRule,
            IncorrectSelectorParamInvalidMountPoint,
            IncorrectSelectorParamRepDoesntexist,
            IncorrectSelectorParamRepServerCannotBeReached,
            IncorrectSelectorParamRepnameCantBeEmpty,
            Incorrectspec,
            InsensitiveDuplicatedItem,
            IntervalMerge,
            InvalidCharsInName,
            InvalidExpansionRule,
            InvalidExpansionRuleRepNotMatch,
            InvalidFieldError,
            InvalidFormatString,
            InvalidMergeDstBrSpec,
            InvalidMergeDstSpec,
            InvalidMergespec,
            /// <summary>
            /// INVALID_MOUNT_POINT, raised by InvalidMountPointException, resolves to this member.
            /// </summary>
            InvalidMountPoint,
            InvalidMoveDstPriv,
            InvalidWorkingMode,
            IsNotAnXlink,
            ItemAlreadyExistsOnWkWithDifferentTypeDir,
            ItemAlreadyExistsOnWkWithDifferentTypeFile,
            ItemAlreadyLocked,
            ItemAlreadyLockedOnMergeFromHead,
            ItemCannotBeFoundOnRep,
            ItemLockOutOfDateOnMergeFromHead,
            ItemNameField,
            ItemPathField,
            JustNow,
            LockCopiedItemsNotSupported,
            LogOnPrivateNotCsRep,
            LsItemNotFound,
            LsItemNotFoundSelector,
            MainBranchesNotAllowed,
            Merge,
            /// <summary>
            /// MERGE_NEEDED becomes "merge_needed", then "Merge_Needed", then "MergeNeeded", which
            /// is the key of CmClientMergeNeededException.
            /// </summary>
            MergeNeeded,
            MergeRequestMergeChangesetRequiresMergedStatus,
            MergeToFileConflictResolutionDuplicatedPath,
            MergeToFileConflictResolutionNeedsKeepOrResultFile,
            MergeToFileConflictResolutionNotAFileConflict,
            MergeToFileConflictResolutionResultFileNotAbsolute,
            MergeToFileConflictResolutionResultFileNotReadable,
            MergeToFileConflictResolutionUnknownKeep,
            MergeToFileConflictResolutionWithoutPath,
            MergeToFileConflictResolutionsFileNotReadable,
            MergeToFileConflictResolutionsInvalidJson,
            MergeToFileConflictResolutionsMissingList,
            MergeToFileConflictResolutionsRequireMergeTo,
            MergeToPendingDirectoryConflicts,
            MergeToPendingFileConflicts,
            MergeWithChgInsideMissingNotAllowed,
            MergetoolsUncorrectDefined,
            MinutesAgo,
            OneMinuteAgo,
            MissingUserAndPasswordOrToken,
            MissingUserOrPasswordOrToken,
            MissingUserOrToken,
            MkNameField,
            MkbranchParentnotfound,
            Months,
            MonthsAgo,
            OneMonthAgo,
            MultipleWorkspaceNotAllowed,
            MustBeOnSameRep,
            NewerWorkspaceVersion,
            /// <summary>
            /// NO_CONTENT_TO_COMPARE, raised by CmNoContentToCompareException, resolves to this
            /// member.
            /// </summary>
            NoContentToCompare,
            NoDifftoolDefined,
            NoElementFound,
            NoMergesInProgress,
            NoMergetoolDefined,
            NoMountPointForMultirepQuery,
            NoPathBetweenCsets,
            NoProvidersForOrganization,
            NoSuchCodeReview,
            NoSuchCodeReviewStatus,
            NoSuchComment,
            NoSuchCommentType,
            NoSuchGroup,
            NoSuchMergeRequestStatus,
            NotChange,
            NotValidCmPath,
            /// <summary>
            /// Like GettingSSOProviders, this name has inner capitals ("OAuth") that legacy-key
            /// conversion can't produce, since it would yield "Oauth...".
            /// </summary>
            OAuthSignInCheckMessage,
            ObjectNameField,
            OnlyOneRepRuleByRep,
            ParentRevisionNotFound,
            PartialSwitchToLabelErrorNotSupported,
            PartialWkWxlinkCannotBeEditedTargetOnExpandedBr,
            PartialWkWxlinkCannotBeEditedTargetOnSameBr,
            PendingDirectoryConflict,
            PendingDirectoryConflicts,
            PrivDirDiff,
            ProfileNameAlreadyExists,
            /// <summary>
            /// REP_CANNOT_BE_LOADED_INSIDE_ITSELF, raised by RepositoryLoadedInsideItselfException,
            /// resolves to this member.
            /// </summary>
            RepCannotBeLoadedInsideItself,
            RepNameField,
            RepSpecField,
            /// <summary>
            /// REPOSITORY_LOADED_TWICE_ON_WK, raised by RepositoryLoadedTwiceException, resolves to
            /// this member.
            /// </summary>
            RepositoryLoadedTwiceOnWk,
            RestorePathShouldNotExist,
            RetrievingOrgsProgress,
            RevdatanotfoundForSpec,
            RevertToCurrentRev,
            ReviewNameField,
            ReviewSubscriptionsNotSupported,
            RevisionCannotBeFoundOnRep,
            RevisionNotInReviewScope,
            SecondsAgo,
            SecuredPathField,
            SecuredPathTagField,
            SelectorCsetZeroRootCannotBeLoaded,
            SelectorRepNotFound,
            SelectorTreeContentCannotBeLoaded,
            ShelveIdGreaterThanZero,
            SubtractiveIntervalMerge,
            SubtractiveMerge,
            SupportBundleAdding,
            SwitchOperationNotSupported,
            SwitchSelectorErrorMultiplePathsInRule,
            SwitchSelectorErrorNoRepFound,
            SwitchSelectorErrorNoRepFoundOnlyOneRule,
            SwitchSelectorErrorObjectsOnSameRep,
            SyncBranchWithMultipleHeads,
            SyncBranchesWithMultipleHeads,
            TriggerNameField,
            TwoRulesForSameBranchError,
            UnableToOpen,
            UndeleteNotSupported,
            UnexpectedError,
            UnexpectedErrorOnServer,
            UnreachableServer,
            UnrecognizedLanguage,
            UnsupportedMergeType,
            UnsupportedWorkingModeArgument,
            UpPasswordCorrupt,
            UpdateWkContentError,
            UserDefinedExpansionRuleSuffix,
            UsingDefaultConfiguration,
            WkConfigurationDirAlreadyChanged,
            WkConfigurationFileAlreadyChanged,
            WkConfigurationItemAlreadyLoaded,
            WkConfigurationPathAlreadyInUse,
            WkConfigurationRootAlreadyChanged,
            WkNameField,
            WkPathField,
            WktreeCorrupt,
            WorkspacePathNotResolved,
            WorkspaceWithChangesApplingLabel,
            WrongConflictToResolve,
            WrongPercentValue,
            WrongResolutionInfo,
            WrongResolutionOption,
            XlinkCsetNotFound,
            XlinkRootNotFound,
            Years,
            YearsAgo,
            OneYearAgo,
            RevisionToReloadNotFound,
            InvalidEncryptionMethod,
            MissingEncryptionPassword,
            EmptyEncryptionPassword,
            MissingEncryptionServer,
            EmptyEncryptionServer,
            MkworkspaceDynamicIncorrectTreespec,
            MkworkspaceDynamicTreespecNotfound,
            MkworkspaceDynamicAlreadyExists,
            WkDynamicSingleNotMountedYet,
            WkDynamicMultipleNotMountedYet,
            IsNotWk,
            CmdPatchFileNotFound,
            /// <summary>
            /// ConvertLegacyResxKeyToName strips every underscore, so it can never produce these
            /// four underscore-containing names; they are reachable only as enum values.
            /// </summary>
            Key_AttrNotExist,
            Key_AttrTypeWrong,
            Key_AttrTypeWrongValue,
            Key_Unrecognized,
            Seconds,
            Minutes,
            Hours
        }

        /// <summary>
        /// A translator built earlier is discarded rather than updated. Nothing is loaded until the
        /// next lookup, which then builds a translator for this language.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
        }

        /// <summary>
        /// String.Format replaces placeholders such as {0} with entries of args. A translation that
        /// refers to {2} therefore needs at least three arguments, or Format throws
        /// FormatException. When no translation exists, the fallback is the bare member name, which
        /// has no placeholders, so args are ignored. A null args array makes Format throw, which is
        /// why CmClientException calls the overload without args in that case.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return String.Format(GetString(name), args);
        }

        /// <summary>
        /// A null and an empty translation both count as missing. The result is then the member
        /// name, for example "MergeNeeded" for Name.MergeNeeded, so callers always get non-empty
        /// text.
        /// </summary>
        public static string GetString(Name name)
        {
            string translation = GetTranslation(name);
            if (!string.IsNullOrEmpty(translation))
                return translation;

            return name.ToString();
        }

        /// <summary>
        /// Worked example with "REP_CANNOT_BE_LOADED_INSIDE_ITSELF": lower-casing gives
        /// "rep_cannot_be_loaded_inside_itself", and title-casing capitalises each
        /// underscore-separated word to give "Rep_Cannot_Be_Loaded_Inside_Itself". Removing the
        /// underscores leaves "RepCannotBeLoadedInsideItself". Enum.Parse then matches
        /// case-sensitively and throws ArgumentException when no member has that name. A null key
        /// fails earlier, at ToLower.
        /// </summary>
        public static ClientCommonLocalization.Name ConvertLegacyResxKeyToName(
            string oldKey)
        {
            // The invariant culture keeps the result independent of the machine's locale. Under a
            // Turkish culture, for example, lower-casing "I" yields a dotless i, and the parsed
            // name would no longer match.
            CultureInfo culture = CultureInfo.InvariantCulture;
            string convertedKeyToTitle = culture
                .TextInfo.ToTitleCase(oldKey.ToLower(culture))
                .Replace("_", string.Empty);

            return (ClientCommonLocalization.Name)Enum.Parse(
                typeof(ClientCommonLocalization.Name), convertedKeyToTitle);
        }

        /// <summary>
        /// Passes the constant file name and the most recently set language. The language matters
        /// only when the translator is first built, not on later calls.
        /// </summary>
        static string GetTranslation(Name name)
        {
            return GetTranslator(LOCALIZATION_FILE_NAME, mLanguage).Translate(name);
        }

        /// <summary>
        /// Builds the translator lazily on first use and caches it in mTranslator. While the cache
        /// is set, the fileName and culture arguments are ignored. A different language therefore
        /// takes effect only after SetLanguage clears the cache.
        /// </summary>
        static LocalizationTranslator<Name> GetTranslator(
            string fileName, string culture)
        {
            if (mTranslator == null)
                mTranslator = LocalizationTranslator<Name>.BuildFromLocalizationFile(
                    fileName, culture);
            return mTranslator;
        }

        /// <summary>
        /// Null until SetLanguage is first called. Whatever value it holds when the translator is
        /// built is passed on as the culture.
        /// </summary>
        static string mLanguage;
        /// <summary>
        /// Null means the translator has not been built yet. GetTranslator sets it and SetLanguage
        /// resets it.
        /// </summary>
        static LocalizationTranslator<Name> mTranslator;

        /// <summary>
        /// Base name of the localization file that every translation in this class is read from.
        /// </summary>
        const string LOCALIZATION_FILE_NAME = "clientcommon";
    }
}
