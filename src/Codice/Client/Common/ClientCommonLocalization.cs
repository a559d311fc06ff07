/*
 * Turns message keys into display text in the configured language. Callers pass a Name to
 * GetString, or first turn an upper-case key with underscores into a Name through
 * ConvertLegacyResxKeyToName. GetString asks a translator for the text and, when arguments are
 * given, formats it with string.Format. The translator is built lazily from the clientcommon
 * localization file and cached in static state shared by every caller. SetLanguage changes the
 * language and drops that cache, so the next lookup rebuilds the translator. When no translation
 * is found, the member's own name is returned as the text.
 */
using System;
using System.Globalization;
using System.Reflection;

using Codice.Utils;

namespace Codice.Client.Common
{
    /// <summary>
    /// Every member is static, so a language change made through any caller affects all later
    /// lookups in the process.
    /// </summary>
    public class ClientCommonLocalization
    {
        /// <summary>
        /// Each member is a message key, and the code here uses members by name: Enum.Parse in
        /// ConvertLegacyResxKeyToName matches the name, and GetString falls back to ToString.
        /// Renaming a member therefore changes which legacy key reaches it and the fallback text
        /// shown when no translation exists.
        /// </summary>
        [Obfuscation(Exclude = true)]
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
            /// CannotPerformPartialCheckinException's key CANNOT_PERFORM_PARTIAL_CHECKIN converts
            /// to this member.
            /// </summary>
            CannotPerformPartialCheckin,
            /// <summary>
            /// CannotPerformPartialUndoException's key CANNOT_PERFORM_PARTIAL_UNDO converts to this
            /// member.
            /// </summary>
            CannotPerformPartialUndo,
            CannotSwitchCloudWorkspaceToDifferentRepository,
            CannotSwitchWithPendingChanges,
            CannotUpdateWithPendingChanges,
            /// <summary>
            /// CannotUpdateWithPendingChangesException uses the key
            /// CANNOT_UPDATE_WORKSPACE_CONTAINS_CHANGES, which converts to this member, not to
            /// CannotUpdateWithPendingChanges.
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
            CmdErrorInvalidWebtrigger,
            CmdErrorInvalidWebtriggerUri,
            CmdErrorNoSuchChangeset,
            CodeReviewStatusRequiresReviewers,
            CommentChangesetRequiresPath,
            CommentField,
            CommentGuidRequired,
            CommentLineAndLocationAreExclusive,
            CommentLineMustBePositive,
            CommentLineNotValid,
            CommentLineOperatorNotSupported,
            CommentLineRangeReversed,
            CommentLineRequiresPath,
            CommentLocationIsALine,
            CommentLocationNotValid,
            CommentLocationRequiresPath,
            CommentLocationTooLong,
            CommentNotChangeRequest,
            CommentPathAndRevisionAreExclusive,
            CommentPathNotFoundInScope,
            CommentsfileNotFound,
            CommentsfileNotRead,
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
            /// Reached from INVALID_MOUNT_POINT, which InvalidMountPointException fills with three
            /// arguments: mount path, repository and workspace path.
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
            /// <summary>
            /// Merge and MergeNeeded are separate keys; MergeNeeded is what MERGE_NEEDED converts
            /// to, and CmClientMergeNeededException supplies six arguments for it.
            /// </summary>
            Merge,
            MergeNeeded,
            MergeRequestMergeChangesetRequiresMergedStatus,
            MergeRequestNotOpen,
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
            /// Reached from NO_CONTENT_TO_COMPARE, used without arguments by
            /// CmNoContentToCompareException.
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
            NotAMergeRequest,
            NotChange,
            NotValidCmPath,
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
            /// Reached from REP_CANNOT_BE_LOADED_INSIDE_ITSELF, filled with a repository display
            /// string and two paths.
            /// </summary>
            RepCannotBeLoadedInsideItself,
            RepNameField,
            RepSpecField,
            /// <summary>
            /// Reached from REPOSITORY_LOADED_TWICE_ON_WK, filled with one repository display
            /// string and two mount paths.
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
            /// ConvertLegacyResxKeyToName removes every underscore, so it can never produce these
            /// members; they can only be reached by naming them directly.
            /// </summary>
            Key_AttrNotExist,
            Key_AttrTypeWrong,
            Key_AttrTypeWrongValue,
            Key_Unrecognized,

            Seconds,
            Minutes,
            Hours,
        }

        /// <summary>
        /// Formats the translated text with the given arguments. If no translation exists, the
        /// fallback is the bare member name, which has no placeholders, so the arguments are
        /// silently dropped. A translation that refers to more placeholders than there are
        /// arguments makes string.Format throw FormatException, and so does a null array.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }
     
        public static string GetString(Name name)
        {
            // An empty translation is treated the same as a missing one.
            string translation = GetTranslation(name);

            if (!string.IsNullOrEmpty(translation))
            {
                return translation;
            }

            // capable of falling back to key name if translation is not found
            return name.ToString();
        }
        
        /// <summary>
        /// Clearing mTranslator is what makes the new language take effect. GetTranslator only
        /// builds a translator when the cached one is null, so without this step lookups would keep
        /// using the old language.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;

            mTranslator = null;
        }

        /// <summary>
        /// Converts a key such as BRANCH_DOESNOTEXIST step by step: lower-casing gives
        /// branch_doesnotexist, title-casing capitalizes each underscore-separated word to
        /// Branch_Doesnotexist, and removing the underscores leaves BranchDoesnotexist. The
        /// lower-casing must come first, because ToTitleCase leaves all-upper-case words unchanged.
        /// The invariant culture keeps the letters independent of the current culture. Enum.Parse
        /// is case-sensitive here and throws ArgumentException when no member matches; a null key
        /// throws at ToLower.
        /// </summary>
        public static Name ConvertLegacyResxKeyToName(string oldKey)
        {
            TextInfo myTI = CultureInfo.InvariantCulture.TextInfo;

            string key = myTI.ToTitleCase(oldKey.ToLower(CultureInfo.InvariantCulture)).Replace("_", String.Empty);

            return (Name)Enum.Parse(typeof(Name), key);
        }

        /// <summary>
        /// Always reads the clientcommon file, using the language last passed to SetLanguage;
        /// before any call to SetLanguage, that culture is null.
        /// </summary>
        static string GetTranslation(Name name)
        {
            return GetTranslator("clientcommon", mLanguage).Translate(name);
        }

        /// <summary>
        /// The fileName and culture arguments are only used when the cache is empty. Later calls
        /// get the cached translator whatever they pass, until SetLanguage clears it.
        /// </summary>
        static LocalizationTranslator<Name> GetTranslator(
            string fileName,
            string culture)
        {
            if (mTranslator == null)
                mTranslator = LocalizationTranslator<Name>
                    .BuildFromLocalizationFile(fileName, culture);

            return mTranslator;
        }

        /// <summary>
        /// Culture passed to the translator when it is built; it stays null until SetLanguage runs.
        /// </summary>
        static string mLanguage;
        /// <summary>
        /// Translator cached for all lookups; a null value means it is built on the next lookup.
        /// </summary>
        static LocalizationTranslator<Name> mTranslator;
    }
}
