/*
 * Builds the English message table for CommonTypesLocalization. A single static method creates a
 * new Dictionary keyed by Name, adds one English string per key, and returns it. Most strings are
 * composite-format templates whose {n} placeholders are filled by argument index, so the arguments
 * a caller supplies must match the indices in each text, not the order in which the slots are
 * read. Dictionary.Add throws ArgumentException on a repeated key, so each Name may be added only
 * once, though different keys may share identical text. Nothing is cached here: each call
 * allocates and fills a fresh table, which then belongs to the caller.
 */
using System.Collections.Generic;

namespace Codice.CM.Common
{
    public partial class CommonTypesLocalization
    {
        /// <summary>
        /// Declared without an access modifier, so it is private: only code inside
        /// CommonTypesLocalization, in any of its partial parts, can call it. It is static and
        /// takes no input, so nothing a caller passes can make it fail. The one failure it can
        /// raise is an ArgumentException from Add when a key is repeated. Because the whole table
        /// is filled in one pass before the return, that error would surface on the very first
        /// call.
        /// </summary>
        static Dictionary<Name, string> GetEnglishTranslations()
        {
            // Created with the default capacity and the default equality comparer for Name, so the
            // table resizes internally several times as the entries below are added. Dictionary
            // does not promise that enumeration follows the order of the Add calls, so code that
            // walks this table cannot rely on seeing entries in the order written here.
            Dictionary<Name, string> englishTable = new Dictionary<Name, string>();
    
            // In a string.Format-style template the argument is chosen by its index, and here {0}
            // is the only slot. For example, string.Format(text, "srv") yields "The server srv
            // doesn't support administering the allowlist ...". If a template is formatted with
            // fewer arguments than its highest index plus one, string.Format throws
            // FormatException. Surplus arguments are ignored.
            englishTable.Add(Name.AccessTokensAdminAllowlistNotSupportedByServer, "The server {0} doesn't support administering the allowlist from the client. Please upgrade the server or configure the allowlist through server.conf.");
            englishTable.Add(Name.AccessTokensAdminListallNotSupportedByServer, "The server {0} doesn't support listing access tokens for all users from the client. Please upgrade the server.");
            // Has no placeholder, so it reads the same whether shown as is or passed through
            // string.Format with any arguments. The single quotes around all are ordinary
            // characters, not format syntax, and survive formatting unchanged.
            englishTable.Add(Name.AccessTokensAllowedForAllUsers, "Access tokens are available for all users. To add specific users and groups to the allowlist, please first remove from it the special user 'all'.");
            // Two slots, each already wrapped in literal single quotes. With ("90 days", "30
            // days") the text becomes "The requested lifespan of '90 days' exceeds the maximum
            // allowed of '30 days'." A value passed in with its own quotes would therefore appear
            // double-quoted.
            englishTable.Add(Name.AccessTokenLifetimeExceedsMaximum, "The requested lifespan of '{0}' exceeds the maximum allowed of '{1}'.");
            englishTable.Add(Name.AccessTokensNotEnabled, "Access tokens are not enabled on this server. If you believe this to be an error, please contact your server administrator.");
            englishTable.Add(Name.AccessTokensSeidNotPresentInAllowlist, "The user or group is not present in the allowlist. If you believe the user or group is incorrectly gaining access to the feature, this may be due to group membership. Please review the users and groups included in the allowlist carefully.");
            englishTable.Add(Name.AclNotFound, "You are working with out-of-date objects. Maybe your client or workspace is out of date, please update it.");
            englishTable.Add(Name.ActivateUserNotInLicenseList, "The user {0} cannot be activated. To activate a user for the first time, execute Plastic SCM with this user credentials. In oder to activate a user with this command, it must have been previously deactivated.");
            // A short label with no placeholder and no final period. The other conflict names
            // further down share this form: change delete, cycle move, divergent move, evil twin
            // and item loaded twice.
            englishTable.Add(Name.AddMoveConflict, "Add move conflict");
            englishTable.Add(Name.AdminCmdReadonlyInvalidAction, "The action '{0}' is not valid for the readonly admin command.");
            englishTable.Add(Name.AdminCommandNotValid, "The admin command '{0}' is not valid.");
            englishTable.Add(Name.AlreadyCoInWkOrPrivate, "The element {0} is either a private file or it is already checked out in the current workspace.");
            englishTable.Add(Name.AttAlreadyExists, "The attribute {0} already exists.");
            englishTable.Add(Name.AttNotFound, "The specified attribute {0} can't be found.");
            englishTable.Add(Name.AttrNotFound, "The specified attribute realization can't be found.");
            englishTable.Add(Name.AvailableLdapTypes, "Available type of LDAP servers");
            englishTable.Add(Name.AzureMaxDbSize, "The organization '{0}' has reached its size quota. Please contact with support.");
            englishTable.Add(Name.BackOpNoGuiControl, "Background operation tried to update the GUI, but no GUI control has been defined.");
            englishTable.Add(Name.BadDomainSyntax, "The specified domain is not valid: {0}.");
            englishTable.Add(Name.BadFormatSeidData, "Bad format in SEID data: {0}.");
            englishTable.Add(Name.BisyncWrongBranchName, "Wrong branch name");
            englishTable.Add(Name.BitmapTooBig, "Could not export current diagram. It may be too big, try filtering to reduce the size.");
            englishTable.Add(Name.BrNotFound, "The specified branch {0} can't be found.");
            // ParentBranchNotFound, ParentBranchWithoutHead and ShelveIsNotAValidBranchBase sit
            // between the Br and Branch entries, out of alphabetical order. The order of Add calls
            // has no bearing on lookups, so an entry has to be found by searching for its key
            // rather than by its position.
            englishTable.Add(Name.ParentBranchNotFound, "The parent branch {0} does not exist anymore. Please try to create the branch again from a valid parent branch (refresh your GUI if needed).");
            englishTable.Add(Name.ParentBranchWithoutHead, "The parent branch {0} is not valid because it does not have a Head. Please create the branch using a different parent branch.");
            englishTable.Add(Name.ShelveIsNotAValidBranchBase, "A branch cannot be created from a shelve.");
            englishTable.Add(Name.BranchAlreadyExists, "The branch {0} already exists.");
            englishTable.Add(Name.BranchPromoteConflict, "Can't promote the branch because the parent has new changesets since the branch base. A merge is required.");
            englishTable.Add(Name.BranchPromoteHasChildren, "Can't promote the branch because it has child branches.");
            englishTable.Add(Name.BranchPromoteNoParent, "Can't promote the branch because it has no parent branch.");
            englishTable.Add(Name.CannotArchiveNotUploadedRevision, "The archive operation cannot continue since the requested data was not committed to the blob storage yet. Please wait some seconds and try again.");
            // Three slots take bare values that follow literal prefixes. With ("/src/a.c", 12,
            // "/main") the middle reads "the path of the item:/src/a.c cannot be calculated in the
            // changeset cs:12 (br:/main)". A value that already carried cs: or br: would print
            // that prefix twice.
            englishTable.Add(Name.CannotCheckSecurityPathInIncompleteCset, "The security cannot be checked because the path of the item:{0} cannot be calculated in the changeset cs:{1} (br:{2}): the changeset isn't replicated. Please, replicate the missing changeset and try again.");
            englishTable.Add(Name.CannotConnectRepserver, "Unable to connect to the server {0}");
            englishTable.Add(Name.CannotCreateIostatsFolder, "Error: unable to create folder for disk test. {0}");
            englishTable.Add(Name.CannotCreateSymlink, "Cannot create symlink.");
            // A verbatim string. Every line break and the leading spaces on the continuation lines
            // become part of the message, so the shown text keeps this indentation. Its line
            // endings are whatever the source file itself uses. {0} is the link path and {1} its
            // target. The angle-bracketed configuration element contains no braces, so composite
            // formatting leaves it untouched.
            englishTable.Add(Name.CannotCreateWindowsSymlink, @"Cannot create symlink.
        Symlink path: {0}
        Target path: {1}
        Hint: please enable 'Developer Mode' on Windows.
        A) Enter 'For developers' into the Cortana search box in the taskbar, and switch 'Developer Mode' on.
        B) Otherwise, you can disable symlink creation altogether by adding the following to your client.conf file: <EnableSymlinkSupportOnWindows>no</EnableSymlinkSupportOnWindows>.");
            englishTable.Add(Name.CannotCreateXlink, "Can't create the xlink because the entry already exists: {0}");
            englishTable.Add(Name.CannotDecryptData, "The data {0} is encrypted. The encryption info is needed in order to read it.");
            // The changeset number follows a literal cs:, and all locked items share the single
            // {1} slot. A caller with several items must therefore join them into one string
            // first. string.Format does not expand a collection; it calls ToString on whatever
            // object it is given.
            englishTable.Add(Name.CannotDeleteChangesetItemsLocked, "The changeset cs:{0} cannot be deleted until the following locked items are released: {1}");
            // {1} appears twice, so two arguments are enough, because composite formatting allows
            // an index to repeat. With (10, 3) the text reads "The changeset cs:10 cannot be
            // deleted because sh:3 depends on it. You must delete sh:3 first." The next entry
            // follows the same pattern with cs: in place of sh:.
            englishTable.Add(Name.CannotDeleteChangesetShelvesetDependsOnIt, "The changeset cs:{0} cannot be deleted because sh:{1} depends on it. You must delete sh:{1} first.");
            englishTable.Add(Name.CannotDeleteChangesetChangesetDependsOnIt, "The changeset cs:{0} cannot be deleted because cs:{1} depends on it. You must delete cs:{1} first.");
            // Here {1} is a branch name with no prefix and no quotes, unlike the neighbouring
            // entries, which wrap their second value in cs:, sh: or single quotes. The name
            // appears exactly as the caller passes it.
            englishTable.Add(Name.CannotDeleteChangesetEmptyBranchDependsOnIt, "The changeset cs:{0} cannot be deleted because the empty branch {1} depends on it.");
            englishTable.Add(Name.CannotDeleteChangesetLabelPointsToIt, "The changeset cs:{0} cannot be deleted because label '{1}' points to it. You must delete the label first.");
            // {1} is the merge destination that has to go first. For example, (7, 9) gives "The
            // changeset cs:7 cannot be deleted because it is the source of a mergelink. You must
            // delete the merge destination (cs:9) first."
            englishTable.Add(Name.CannotDeleteChangesetIsMergeSource, "The changeset cs:{0} cannot be deleted because it is the source of a mergelink. You must delete the merge destination (cs:{1}) first.");
            englishTable.Add(Name.CannotDeleteChangesetIsIntervalMergeSource, "The changeset cs:{0} cannot be deleted because it is part of an interval merge source.");
            // cs:0 is written into the text rather than taken from a placeholder, so the message
            // needs no argument. Formatting it with arguments leaves it unchanged.
            englishTable.Add(Name.CannotDeleteChangesetIsChangesetZero, "The changeset cs:0 cannot be deleted. It is a fixed point in your repository's history.");
            // Each of these two entries needs both changesets, source first, then destination. The
            // destination variant repeats {1} and the source variant repeats {0}. Passing them in
            // the wrong order would blame the wrong changeset in the second sentence.
            englishTable.Add(Name.CannotDiffDstCsetNotComplete, "Cannot show differences between changeset {0} and changeset {1}. The destination changeset {1} has not been replicated to this repository. Make sure that you replicated the branch containing this changeset.");
            englishTable.Add(Name.CannotDiffSourceCsetNotComplete, "Cannot show differences between changeset {0} and changeset {1}. The source changeset {0} has not been replicated to this repository. Make sure that you replicated the branch containing this changeset.");
            englishTable.Add(Name.CannotEditXlink, "Can't edit the xlink because it does not exist at path: {0}");
            englishTable.Add(Name.CannotEditXlinkRepository, "Can't edit the xlink target repository (changes in the name, server or relative server are not allowed).");
            englishTable.Add(Name.CannotEditXlinkType, "Can't edit the xlink type.");
            englishTable.Add(Name.CannotEditXlinkWithChanges, "Can't edit the xlink because it contains checkouts.");
            // Three slots: the start and end of the range, then the locked items as one string.
            // With (5, 8, "a.txt, b.txt") the text reads "The changesets range cs:5 - cs:8 cannot
            // be moved until the following locked items are released: a.txt, b.txt".
            englishTable.Add(Name.CannotMoveChangesetsItemsLocked, "The changesets range cs:{0} - cs:{1} cannot be moved until the following locked items are released: {2}");
            englishTable.Add(Name.CannotReleaseLocks, "Cannot release the following locked items since the current user is not the administrator nor the owner of the locks: {0}");
            englishTable.Add(Name.CannotRemoveIostatsFolder, "Error: unable to remove disk test folder. {0}");
            englishTable.Add(Name.CannotRetrieveArchivedData, "Cannot retrieve the content of the revision {0} at repository {1} because it was archived, and its content is not available on the server.");
            englishTable.Add(Name.CannotRetrievePurgedData, "Cannot retrieve the content of the revision {0} at repository {1} because it was purged, and its content is not available on the server.");
            englishTable.Add(Name.CannotSaveDataNotCo, "Data can only be saved for a checked out revision.");
            englishTable.Add(Name.CannotUpdateAssigneeWithMultipleReviewers, "The assignee could not be updated because the review has more than one reviewer.");
            englishTable.Add(Name.CannotUpdateWorkspaceOutOfDate, "Cannot perform a partial update when the workspace is out of date.");
            englishTable.Add(Name.CannotUndoAdded, "Added '{0}' can't be undone because contains non-added changes");
            englishTable.Add(Name.CannotUndoCopied, "A copied directory with content can't be undone");
            // Three independent slots: where the move started, where it went, and the path
            // reported as removed. With ("/a", "/b", "/a") the text reads "The move from /a to /b
            // can't be undone because /a has been removed". The same path may legitimately be
            // passed twice.
            englishTable.Add(Name.CannotUndoMoved, "The move from {0} to {1} can't be undone because {2} has been removed");
            englishTable.Add(Name.CannotUseProjectRepos, "Project repositories are only catalogs of VCS repositories, and cannot store data. Please use a VCS repository to store your data.");
            // The two hash-algorithm entries share their opening sentence and their upgrade
            // advice. The second one also offers shelving as an alternative. Neither has a
            // placeholder, so neither names the repository involved.
            englishTable.Add(Name.ClientVersionTooOldForHashAlgorithm, "This repository uses a hashing algorithm that requires a newer client version. Please upgrade your Unity Version Control client to access this repository.");
            englishTable.Add(Name.ClientVersionTooOldForHashAlgorithmShelveChanges, "This repository uses a hashing algorithm that requires a newer client version to check-in. Alternatively, you can shelve your changes. Please upgrade your Unity Version Control client to access this repository.");
            englishTable.Add(Name.CantCheckSecurityRevisions, "Can't check security for revisions");
            englishTable.Add(Name.CantCheckinSameData, "Can't checkin same data for item {0}.");
            englishTable.Add(Name.CantCheckout, "Can't checkout because there are exclusive checkouts");
            englishTable.Add(Name.CantCheckoutExclusive, "Can't perform an exclusive checkout because there are existing checkouts");
            englishTable.Add(Name.CantConnectServer, "Cannot connect to the server");
            englishTable.Add(Name.CantConvertSid, "Can't convert given SID to a valid string format ({0}).");
            englishTable.Add(Name.CantDeleteDirectoryWithCheckouts, "Directory {0} can't be removed because it contains checkouts.");
            englishTable.Add(Name.CantDiffBinaryFiles, "The filetype of {0} is not supported to show differences.");
            englishTable.Add(Name.CantDiffBinaryFilesGeneric, "The filetype of selected item is not supported to show differences.");
            // Three slots, in order: branch name, its id, and the repository. For example,
            // ("/main/a", 12, "repo") reads "Can't find the parent of the branch /main/a with id
            // 12 (repository repo)".
            englishTable.Add(Name.CantFindParentBranch, "Can't find the parent of the branch {0} with id {1} (repository {2})");
            englishTable.Add(Name.CantLabelCheckedoutRevision, "Can't label a checked out revision.");
            englishTable.Add(Name.CantLabelRevisionWithChangesetlabel, "Can't label a revision with a changeset type label. Label {0}.");
            englishTable.Add(Name.CantLoadRootItem, "Can't load the root item. The workspace selector probably contains errors.");
            englishTable.Add(Name.CantLocateChangesetToMoveInDatabase, "Can't move changeset {0} because it no longer exists in the database.");
            englishTable.Add(Name.CantLocateChangesetToDeleteInDatabase, "Can't delete changeset {0} because it no longer exists in the database.");
            englishTable.Add(Name.CantLocateMergeSourceChangesetInDatabase, "Can't calculate merge because source changeset {0} no longer exists in the database.");
            englishTable.Add(Name.CantLocateMergeDestinationChangesetInDatabase, "Can't calculate merge because changeset {0} no longer exists in the database.");
            // A verbatim string split across two lines. The first line ends with a space before
            // the line break, and the second begins with leading spaces; both are kept in the
            // value. {0} is the changeset loaded in the workspace.
            englishTable.Add(Name.CantLocateMergeDestinationChangesetInDatabaseTryUpdateWk, @"Can't calculate merge because changeset {0} loaded in your workspace no longer exists in the database. 
        Update your workspace and retry the merge.");
            englishTable.Add(Name.CantLocateObjectInRep, "Can't locate object {0} in repository.");
            englishTable.Add(Name.CantLocateParentRevisionForItem, "Server can't locate parent revision to checkout the item {0}.");
            englishTable.Add(Name.CantLocateRevisionForItem, "Selector can't locate a revision for the item {0}.");
            englishTable.Add(Name.CantLocateRevisionForItemNotRestore, "Selector can't locate a revision for item {0}, it will not be restored.");
            englishTable.Add(Name.CantLocateSelectorForItem, "Server could not locate a suitable selector for the item {0}.");
            englishTable.Add(Name.CantOverwriteControlledItems, "The item {0} already exists in {1}. Can't overwrite controlled items. Try to delete it and repeat the operation.");
            englishTable.Add(Name.CantReadOrCreateFile, "Can't read or write the file: '{0}'. Please check if you have write access or if you need admin privileges.");
            englishTable.Add(Name.CantRemoveBranchWithChangesets, "Can't remove this branch because it has changesets.");
            englishTable.Add(Name.CantRemoveBranchWithChildBranches, "Can't remove this branch because it has child branches.");
            englishTable.Add(Name.CantRemoveCheckedOut, "Can't remove {0} because it is checked out.");
            englishTable.Add(Name.CantRestoreInDifferentRep, "Can't restore an item from a different repository.");
            // Both slots sit inside literal single quotes, so bare repository names are expected.
            // ("a", "b/c") reads "Can't restore repository 'a' to 'b/c'."
            englishTable.Add(Name.CantRestoreRepositoryWithDifferentHierarchy, "Can't restore repository '{0}' to '{1}'. It's not allowed to change the repository hierarchy on restore.");
            englishTable.Add(Name.CantRetrieveSymlinkTarget, "Can't retrieve symlink target for {0}");
            englishTable.Add(Name.CantRetrieveWktree, "Can't retrieve wkTree for wk '{0}' on '{1}'");
            englishTable.Add(Name.CantRevertRootItem, "The root item can't be reverted");
            englishTable.Add(Name.CantSetAclItemsRevs, "Can't set Acl for revisions or items");
            englishTable.Add(Name.CantSetDirType, "Can't set the type 'directory' to a file.");
            englishTable.Add(Name.CantSpecifyABranchBaseForMainBranch, "A branch base can't be set for the main repository branch.");
            // {0} is the proposed base and {1} the branch that would receive it;
            // CantSpecifyCsetAsBaseForBranch below uses the same order with a changeset as {0}.
            // For example, ("/main/a", "/main") gives "Branch /main/a can't be set as base for
            // branch /main because a cycle relationship would be created."
            englishTable.Add(Name.CantSpecifyBranchAsBaseForBranch, "Branch {0} can't be set as base for branch {1} because a cycle relationship would be created. Check smart branch hierarchy first.");
            englishTable.Add(Name.CantSpecifyBranchBaseOnSameBranch, "A smart branch base can't be on the same branch.");
            englishTable.Add(Name.CantSpecifyChangesetBaseOnSameBranch, "Can't use the changeset {0} as base because it is on the same branch.");
            englishTable.Add(Name.CantSpecifyCsetAsBaseForBranch, "Changeset {0} can't be set as base for branch {1} because a cycle relationship would be created. Check smart branch hierarchy first.");
            englishTable.Add(Name.CantSpecifyrevnoWithsmartbranch, "Can't specify a revno rule if a smart branch is used. {0}.");
            englishTable.Add(Name.CantUseRegularlabelAsSmartbranchStartingpoint, "Can't use a regular label type as starting point of a smart branch. {0}.");
            englishTable.Add(Name.ChangeDeleteConflict, "Change delete conflict");
            // {0} is the change the user picked and {1} the change it depends on. With ("move a",
            // "add b") the text reads "To select the change 'move a' the change 'add b' must be
            // selected too."
            englishTable.Add(Name.ChangeMustBeSelected, "To select the change '{0}' the change '{1}' must be selected too.");
            englishTable.Add(Name.ChangepasswordCommandNotAvailable, "This command is only available when security config is user/password.");
            englishTable.Add(Name.ChangepasswordCommandNotAvailableOnServer, "This command is only available when security config is user/password and Plastic SCM Server is not configured to use user/password security mode.");
            englishTable.Add(Name.ChangesetAlreadyExists, "The specified changeset {0} already exists.");
            englishTable.Add(Name.ChangesetDoesntexist, "The specified changeset {0} does not exist.");
            englishTable.Add(Name.ShelveDoesntexist, "The specified shelve {0} does not exist.");
            englishTable.Add(Name.ChangesetIsNotANumber, "Specified changeset is not a number: {0}.");
            englishTable.Add(Name.ChangesetMoveDstBranchNotEmpty, "The destination branch is not empty.");
            englishTable.Add(Name.CheckinRevNoCo, "Revision {0} must be checked out in repository {1} to perform a check in!.");
            // A verbatim string spread over three lines, each continuation line keeping its
            // leading spaces. {0} is the item, quoted, and {1} is a bare changeset number placed
            // after a literal cs:.
            englishTable.Add(Name.CheckinNotLoadedItem, @"The item '{0}' is not loaded on the changeset you are working on (cs:{1}).
        You most likely updated the workspace with the item cloaked, so it wasn't unloaded.
        Please retry the check-in operation excluding this item, then update the entire workspace to fix any inconsistency.");
            // These three prompts end in a closing parenthesis. They carry no placeholder and no
            // trailing colon or space.
            englishTable.Add(Name.ChooseLanguage, "Choose a language (type a number)");
            englishTable.Add(Name.ChooseType, "Type of server (type a number)");
            englishTable.Add(Name.ChooseWorkingMode, "Choose a mode (type a number)");
            englishTable.Add(Name.CiMissingRevisionData, "The checkin operation could not be completed because an internal error occurred transferring the data. Please retry the checkin operation.");
            englishTable.Add(Name.ClientCallcontextNotavailable, "The call context is not available. Aborting call.");
            englishTable.Add(Name.ClientVersionDoesntMatch, "The client version ({0}) doesn't match the server version ({1}). Please update your client accordingly.");
            // Opens with {0}, so the argument becomes the start of the sentence. With an empty
            // string the message begins with a space, because the literal space after the slot
            // remains.
            englishTable.Add(Name.ClientWillClose, "{0} Unity VCS client can't continue and will be closed.");
            englishTable.Add(Name.CloudForbiddenError, "Data cannot read/write to Unity VCS Cloud. There was an authentication issue. Your local date (client or server) is probably wrong. Change it to fix the issue.");
            englishTable.Add(Name.CmdCantMove, "Can't move {0} to {1}.");
            englishTable.Add(Name.CmdCantMoveSamePath, "Can't move {0}. The specified path is the same as the original. Please specify a different one.");
            englishTable.Add(Name.CmdCantMoveDstIsSubfolderSrc, "Can't move {0} to {1}. Destination is a subfolder from source folder.");
            englishTable.Add(Name.CmdDirPrivate, "{0} is a private directory. It can't be moved.");
            englishTable.Add(Name.CmdErrorGetrepositoryserver, "Couldn't connect to the server {0}.");
            englishTable.Add(Name.CmdErrorItemInCi, "Can't undo change for item {0}, it's checked in. ");
            englishTable.Add(Name.CmdErrorPrivateItem, "Can't perform operation. The item {0} is private.");
            englishTable.Add(Name.CmdErrorPrivatePath, "Can't perform operation, current path is private.");
            englishTable.Add(Name.CmdGenericItemdoesnotexist, "The item {0} does not exist in the workspace.");
            englishTable.Add(Name.CmdItemDoesNotExist, "{0} does not exist.");
            englishTable.Add(Name.CommentOutOfDate, "The review comment being edited does not exist anymore. Please refresh your comments view.");
            // Both slots take numbers, and string.Format renders each one with ToString in the
            // current culture. For example, (5000, 4000) gives "Its current length is 5000,
            // whereas the maximum allowed length is 4000", with no final period.
            englishTable.Add(Name.CommentTooLong, "Comment size is too long. Its current length is {0}, whereas the maximum allowed length is {1}");
            englishTable.Add(Name.CommitFailedAndRollback, "The operation can't be commited, and it was cancelled.");
            englishTable.Add(Name.CommonAncestorSameItem, "Common Ancestor can only be calculated from revisions of the same item.");
            englishTable.Add(Name.CommonAncestorSameRev, "Can't calculate common ancestor of the same revision.");
            englishTable.Add(Name.ConfiguringLanguage, "Configuring language. These are the available languages.");
            englishTable.Add(Name.ConfiguringLdap, "Configuring LDAP connection...");
            englishTable.Add(Name.ConfiguringUp, "Configuring user and password settings ...");
            englishTable.Add(Name.ConfiguringWorkingMode, "Select the users authentication mode. These are the available modes:");
            // The {0} at the end, after a colon, carries the underlying resolution error.
            // Everything before it is fixed text, so the message makes sense even if that error
            // text is long or spans several lines.
            englishTable.Add(Name.ConflictCannotBeApplied, "The conflict resolution cannot be applied because it depends on resolving other conflicts. Please try to resolve conflicts in a different order. The conflict resolution returned the following error: {0}");
            englishTable.Add(Name.ContentMustBeUndoCheckedout, "To perform the undo checkout operation on directory '{0}' its content must be included in the operation.");
            englishTable.Add(Name.ControlInManager, "The control {0} is already in graphics manager.");
            englishTable.Add(Name.ControlNotPrepared, "The control was not prepared yet. Try again.");
            englishTable.Add(Name.CouldGetInstanceOf, "Fatal error: Couldn't get an instance of class {0}.");
            englishTable.Add(Name.CouldntGetRepositoryFromPath, "Couldn't get a repository from {0}. The item may be private.");
            englishTable.Add(Name.CouldntLoadAsm, "Can't load assembly {0}.");
            englishTable.Add(Name.CsNotFound, "The changeset loaded in your workspace cannot be found (changeset ID: {0}). Probably someone deleted it. You need to undo your changes to restore a valid state.");
            englishTable.Add(Name.CycleMoveConflict, "Cycle move conflict");
            // DATABASEINFO is literal uppercase text, not a placeholder, and the message takes no
            // arguments.
            englishTable.Add(Name.DatabaseInfoMoreThanOneRow, "Table DATABASEINFO should have only one row.");
            englishTable.Add(Name.DeactivateUserNotInLicenseList, "The user {0} is not an active user.");
            // DeleteBlobError, GetSizeBlobError, ReadBlobError and WriteBlobError all share the
            // same three slots: revision, segment, repository. For example, (42, 0, "repo") reads
            // "The data for revision 42 (segment 0) cannot be deleted from rep repo."
            englishTable.Add(Name.DeleteBlobError, "The data for revision {0} (segment {1}) cannot be deleted from rep {2}.");
            englishTable.Add(Name.GetSizeBlobError, "The size of the data for revision {0} (segment {1}) cannot be obtained from rep {2}.");
            englishTable.Add(Name.DestNotFound, "Destination object not found.");
            englishTable.Add(Name.DestinationAlreadyExist, "Can't move. Destination {0} already exists. Overwriting items is not allowed");
            englishTable.Add(Name.DestinationDirectoryMustBeCheckedoutToMove, "To move {0} the destination directory must be checked out.");
            englishTable.Add(Name.DestinationMustBeCheckedin, "The move source '{0}' can't be checkedin without check-in the destination '{1}'.");
            englishTable.Add(Name.DirIdentical, "Directories are identical.");
            englishTable.Add(Name.DirectoryAlreadyExists, "Directory {0} already exists.");
            englishTable.Add(Name.DirectoryNotExist, "The directory {0} does not exist.");
            englishTable.Add(Name.DivergentMoveConflict, "Divergent move conflict");
            englishTable.Add(Name.DoesNotExist, "{0} does not exist.");
            englishTable.Add(Name.DomainNotAvailable, "Domain controller is not available.");
            englishTable.Add(Name.DuplicatedArg, "Duplicated argument {0}.");
            englishTable.Add(Name.ElementIsNotCi, "The element {0} is not checked in the current workspace.");
            englishTable.Add(Name.ElementIsNotCo, "The element {0} is not checked out in the current workspace.");
            // The name of a language, written in English; the Spanish entry further down follows
            // the same pattern. Neither has a placeholder.
            englishTable.Add(Name.English, "English");
            // {0} is the database name and {1} the error text. The log file name in parentheses is
            // literal text.
            englishTable.Add(Name.ErrorCantCreateDatabase, "The database {0} can't be created. Check the server log (plastic.server.log). Error: {1}");
            // A verbatim string whose continuation lines start at the left margin. Unlike the
            // other multi-line entries, its lines therefore carry no leading spaces. {0} must be
            // all compatible versions already joined into one string, and {1} is the signature,
            // shown inside single quotes. The double-dash option and the command shown are plain
            // text.
            englishTable.Add(Name.ErrorCantImportInvalidPackage, @"Incompatible replication package version.
The compatible versions are: {0}.
The signature found was '{1}', which doesn't relate to a known version.
If the replication package was generated using the client, try to generate it again using argument '--package-version'.
Use 'cm pull --help' for further information.");
            englishTable.Add(Name.ErrorCantReplicateSameRepository, "Error, cannot replicate in the same repository.");
            englishTable.Add(Name.ErrorCreatingBranchBaseNoCsetOnParentBranch, "The branch base has not been set because the parent branch has no changesets on it. Maybe the parent branch is not a smart branch.");
            englishTable.Add(Name.ErrorDatabaseOpen, "Plastic SCM server {0} wasn't able to open a connection to the database. Check the server log (plastic.server.log). Error: {1}");
            englishTable.Add(Name.ErrorExecutingQuery, "There was an error executing the query {0}. {1}.");
            englishTable.Add(Name.ErrorExecutingUpgradeCommand, "Error executing upgrade command: {0}.");
            englishTable.Add(Name.ErrorIncorrectRepserverspec, "The server spec is not correct: {0}.");
            // Both merge-link messages end with "ObjectId {0}." and take the object id as their
            // only argument. The second one also accepts an interval merge-link as a valid object
            // kind.
            englishTable.Add(Name.ErrorLinkingMergeNoChangeset, "Trying to merge-link an object that is not a changeset: ObjectId {0}.");
            englishTable.Add(Name.ErrorLinkingMergeNoLink, "Trying to merge-link an object that is not a changeset or a interval merge-link: ObjectId {0}.");
            englishTable.Add(Name.ErrorNotValidTriggerType, "The trigger type '{0}' is not valid for the specified server.");
            englishTable.Add(Name.ErrorOperation, "The {0} operation finished with errors.");
            // Fixed text with no slot, so it can be shown as is.
            englishTable.Add(Name.ErrorOwnerNull, "Error, the owner is null when leaving the cache.");
            // Each \" escape in this regular string becomes a literal double quote in the value,
            // so the two command names appear in double quotes. {0} is the configuration file and
            // {1} the error, placed just before the final period.
            englishTable.Add(Name.ErrorServerconfighaserrors, "The server configuration file {0} contains errors. Plastic Server is not correctly configured. Execute \"plasticd configure\" to configure server on text mode, or \"configureserver\" to launch the gui server configuration wizard. The error is {1}.");
            englishTable.Add(Name.ErrorServerconfignotfound, "Server config file {0} not found. Plastic Server is not correctly configured. Execute \"plasticd configure\" to configure server on text mode, or \"configureserver\" to launch the gui server configuration wizard.");
            englishTable.Add(Name.ErrorSettingItemAttributes, "There was a problem setting file attributes of item {0}: {1}");
            englishTable.Add(Name.ErrorSpecifiedBranchbasealreadyexists, "The specified branch base for branch br:{0} already exists.");
            // Four slots. The first two are joined by a literal hyphen, and the rest are separated
            // by spaces. With ("A", "B", "C", "D") the text reads "Error trying to run trigger A-B
            // C D."
            englishTable.Add(Name.ErrorTriggerException, "Error trying to run trigger {0}-{1} {2} {3}.");
            // The square brackets around {2} are literal characters. Only braces are format
            // syntax, so ("A", "B", "C", "D") gives "The trigger A-B [C] failed. D."
            englishTable.Add(Name.ErrorTriggerResult, "The trigger {0}-{1} [{2}] failed. {3}.");
            // EverybodyKey, OwnerKey and NotGroupedUsersKey map to fixed uppercase labels with no
            // placeholders.
            englishTable.Add(Name.EverybodyKey, "ALL USERS");
            englishTable.Add(Name.EvilTwinConflict, "Evil twin conflict");
            englishTable.Add(Name.FailConnectionRepServer, "Couldn't connect to repository server {0}.");
            englishTable.Add(Name.FailedCreateWorkspace, "Failed to create workspace '{0}' on '{1}'");
            englishTable.Add(Name.FetchWithNoDataNotSupported, "The server {0} doesn't support the fetch with no data. Please upgrade the server.");
            englishTable.Add(Name.FileAlreadyExists, "File {0} already exists.");
            englishTable.Add(Name.FilesIdentical, "Files are identical.");
            englishTable.Add(Name.FindSortingPaginationNotSupported, "The server {0} doesn't support sorting or pagination. Please upgrade the server.");
            englishTable.Add(Name.FipsCompliantServerEncryptionNoAllowed, "The server '{0}' requires encryption, but it's not allowed for FIPS compliant servers. Please contact support@vcs-vendor.example for further info.");
            englishTable.Add(Name.FormatAndXmlModifiersIncompatible, "--xml and --format modifiers are not compatible and cannot be used together.");
            englishTable.Add(Name.GameUiCheckinConflictsError, "The checkin/shelve operation cannot be completed because some local changes cannot be applied on the current server version. Please check the conflicts between your local changes and the current server version.");
            englishTable.Add(Name.GameUiCiHeadOutOfDateError, "The checkin operation cannot be completed because new changes were created in the repository '{0}' since the operation began. Please retry the checkin operation to take into account the new server changes.");
            englishTable.Add(Name.GameuiCiInsideUnresolvedXlinkNotAllowed, "The xlink '{0}' cannot be resolved. Changes under an unresolved xlink cannot be checked in.");
            // The whole text is one slot. string.Format("{0}", x) returns x's string form, and a
            // null argument becomes an empty string. Braces inside x are not parsed again, because
            // only the template is interpreted. TriggerErrorMsg further down works the same way.
            englishTable.Add(Name.GenericException, "{0}");
            englishTable.Add(Name.GenericInvalidCredentials, "Invalid user credentials.");
            englishTable.Add(Name.GetClientContext, "Can't get client user and machine context.");
            englishTable.Add(Name.GetRevinfo, "Could not get revision information for {0}.");
            englishTable.Add(Name.GitConnectionDoesntExist, "Git connection doesn't exist.");
            englishTable.Add(Name.GitLfsUrlNotSupported, "The Git LFS URL '{0}' in .lfsconfig isn't supported. Use an absolute http or https URL.");
            englishTable.Add(Name.GitServerAddressNotAllowed, "Can't connect to the Git server '{0}': its address is not allowed.");
            englishTable.Add(Name.HideUnhideBranchNotSupported, "The server {0} doesn't support hiding / unhiding branches. Please upgrade the server.");
            englishTable.Add(Name.HydrateNotSupported, "The server {0} doesn't support hydrate. Please upgrade the server.");
            englishTable.Add(Name.IncompatibleAuthModes, "The client authentication mode ({0}) doesn't match the server authentication mode ({1}).");
            englishTable.Add(Name.IncorrectAttClientSpec, "Incorrect attribute specified: {0}.");
            englishTable.Add(Name.IncorrectBrClientSpec, "Incorrect branch specified: {0}.");
            englishTable.Add(Name.IncorrectBrSpec, "Incorrect branch specified.");
            englishTable.Add(Name.IncorrectCsClientSpec, "Incorrect changeset specified: {0}.");
            englishTable.Add(Name.IncorrectLbClientSpec, "Incorrect label specified: {0}.");
            englishTable.Add(Name.IncorrectRepClientSpec, "Incorrect repository specified: {0}.");
            englishTable.Add(Name.IncorrectSpec, "An incorrect spec has been specified.");
            englishTable.Add(Name.InvalidChildrenitemchangetype, "Param type must be a valid ChildrenItemChangeType defined element.");
            englishTable.Add(Name.InvalidConnectionEncoding, "The DB connection string has no valid encoding or none at all.");
            // The server's error text arrives through {0} at the very end, after "Server error: ".
            // The fixed part comes first.
            englishTable.Add(Name.InvalidCredentials, "Active Directory or LDAP: Invalid credentials username, password or domain are not valid. Server error: {0}");
            englishTable.Add(Name.InvalidCsetToLabel, "Cannot label the changeset {0}");
            englishTable.Add(Name.InvalidCulture, "Can't change to this language. Previous language will be set.");
            englishTable.Add(Name.InvalidDatabaseVersion, "Invalid database version: {0}.");
            englishTable.Add(Name.InvalidDb, "The {0} provider is not supported in this edition.");
            englishTable.Add(Name.InvalidDiffchildtype, "Param child must be a valid childType defined element.");
            englishTable.Add(Name.InvalidDomain, "Active Directory: Invalid domain: {0}.");
            englishTable.Add(Name.InvalidEncoding, "Specified encoding is not valid: {0}");
            englishTable.Add(Name.InvalidLanguage, "Invalid language: {0}.");
            englishTable.Add(Name.InvalidHashAlgorithmType, "Invalid hash algorithm type '{0}'.");
            englishTable.Add(Name.InvalidHashLength, "Invalid hash length {0} for hash algorithm '{1}'.");
            englishTable.Add(Name.InvalidLdapConfigData, "Invalid parameters for LDAP in client config file.");
            englishTable.Add(Name.InvalidLdapType, "Invalid LDAP server type: {0}.");
            // {0} is the module name. The slash at the end is literal text, and the message has no
            // final period.
            englishTable.Add(Name.InvalidModuleName, "Invalid module name {0}. It can't be empty and can't contain /");
            englishTable.Add(Name.InvalidOption, "Invalid option. ");
            englishTable.Add(Name.InvalidOrganizationType, "Invalid organization type '{0}'.");
            englishTable.Add(Name.InvalidOs, "The Operating System is not supported in this edition.");
            englishTable.Add(Name.InvalidParameter, "Invalid parameter: {0}.");
            // Three slots: the parameter name, then the lower and upper bounds. With ("threads",
            // 1, 8) the text reads "Error: parameter threads must be a value between 1 and 8."
            englishTable.Add(Name.InvalidParameterRange, "Error: parameter {0} must be a value between {1} and {2}.");
            englishTable.Add(Name.InvalidRevisionType, "Invalid revision type: {0}.");
            englishTable.Add(Name.InvalidServer, "Active Directory: The server {0} is not valid.");
            // The square-bracketed pattern after the colon is literal text. It contains no braces,
            // so it passes through composite formatting unchanged; only the '{0}' server value is
            // substituted.
            englishTable.Add(Name.InvalidServerFormat, "The server '{0}' has a not valid format. The server valid format is: [protocol://][organization@]server");
            englishTable.Add(Name.InvalidSname, "Invalid value for Sname.");
            englishTable.Add(Name.InvalidUpConfigData, "Invalid parameters user/password in client config file.");
            englishTable.Add(Name.InvalidValue, "Invalid value. ");
            englishTable.Add(Name.InvalidWorkingMode, "Invalid SEID working mode in configuration file.");
            englishTable.Add(Name.InvalidWorkingModeConf, "Invalid working mode: {0}.");
            englishTable.Add(Name.InvalidWorkingModeWinseid, "Trying to access library with an invalid mode: {0}.");
            englishTable.Add(Name.IsnotFile, "{0} must be a file, not a directory.");
            englishTable.Add(Name.IsnotWk, "{0} is not in a workspace.");
            // The item and its path fill two slots, with the path inside single quotes. The next
            // entry uses the same layout, with the last known path as {1}.
            englishTable.Add(Name.ItemAlreadyLoadedOnTree, "The item {0} is already loaded on tree on path '{1}'.");
            englishTable.Add(Name.ItemCannotBeFoundOnTree, "The item {0} cannot be found on tree (last known path for item: '{1}').");
            englishTable.Add(Name.ItemCannotBeMovedInsideItself, "The item '{0}' cannot be moved inside itself '{1}'.");
            englishTable.Add(Name.ItemCantBeFoundOnDir, "The item {0} couldn't be found in the directory.");
            englishTable.Add(Name.ItemExists, "The item {0} already exists!");
            englishTable.Add(Name.ItemHandlerNotFound, "Couldn't get ItemHandler from server {0}.");
            englishTable.Add(Name.ItemIsnotInWk, "The item is not in a workspace.");
            // Three slots: the item and the two paths where it is loaded. With (12, "/a", "/b")
            // the text reads "The item 12 is loaded twice at '/a' and '/b'. Please remove one of
            // them."
            englishTable.Add(Name.ItemLoadedTwiceOnTree, "The item {0} is loaded twice at '{1}' and '{2}'. Please remove one of them.");
            englishTable.Add(Name.ItemLockOutOfDate, "Cannot checkout '{0}' because you don't have the latest version. You will need to undo your changes to update to latest and lock. If you really need to preserve your changes, back them up manually. Please remember to lock this file in the future before making changes.");
            englishTable.Add(Name.ItemMustBeUndoCheckedout, "Cannot undo '{0}' because there is a dependency on '{1}'. Add '{1}' to the command arguments and retry.");
            englishTable.Add(Name.ItemNotFound, "Item {0} not found.");
            englishTable.Add(Name.ItemNotFoundInDirectory, "The item {0} couldn't be found in the directory.");
            englishTable.Add(Name.ItemNotFoundInTree, "Item {0} could not be found in the tree. The new tree cannot be built.");
            englishTable.Add(Name.ItemNotFoundOnVirtualAncestor, "Item {0} not foung in virtual ancestor.");
            englishTable.Add(Name.ItemRevisionCantBeFoundOnCset, "The selected changeset doesn't contain a revision for the item");
            // {1}, the branch holding the latest version, appears three times, and {2} is the
            // current branch. Only three arguments are needed: ("a.png", "/main", "/main/t") names
            // /main in all three places and /main/t once.
            englishTable.Add(Name.ItemSmartLockDifferentBranchOutOfDate, "Cannot checkout '{0}' because you didn't load the latest version in the branch '{1}'. You will need to undo your changes and merge from '{1}' or re-create your current branch '{2}' from latest changeset in '{1}' and lock. If you really need to preserve your changes, back them up manually.");
            // {1}, the branch that retains the lock, appears twice, and {2} is the branch it must
            // be merged into. ("a.png", "/main/t", "/main") reads "... (branch '/main/t' is merged
            // in '/main')."
            englishTable.Add(Name.ItemSmartLockRetainedOutOfDate, "Cannot checkout '{0}' because there is already an existing lock retained in branch '{1}'. You can only checkout the file from that branch or when the lock is released (branch '{1}' is merged in '{2}'). If you really need to preserve your changes, back them up manually.");
            englishTable.Add(Name.ItempathNotInWk, "Item path not in workspace: {0}.");
            // All lock holders go into the single {0} at the end, so several names must be joined
            // into one string before formatting.
            englishTable.Add(Name.ItemsAlreadyLocked, "These items are exclusively checked out by: {0}");
            englishTable.Add(Name.LabelDoesntexist, "The specified label {0} does not exist.");
            englishTable.Add(Name.LbNotFound, "The specified label can't be found.");
            englishTable.Add(Name.LdapAccountLocked, "The account for '{0}' is currently locked. Please try again later.");
            englishTable.Add(Name.LdapDomain, "LDAP domain");
            englishTable.Add(Name.LdapEmptyPassword, "The provided password is empty");
            englishTable.Add(Name.LdapException, "An error occurred in the LDAP server: {0}");
            englishTable.Add(Name.LdapPassword, "LDAP password");
            englishTable.Add(Name.LdapPort, "LDAP port [389]");
            englishTable.Add(Name.LdapReconnectException, "Error trying to connect with LDAP server {0}");
            // A label followed by one slot. ("ldap1") reads "LDAP server: ldap1".
            englishTable.Add(Name.LdapServer, "LDAP server: {0}");
            englishTable.Add(Name.LdapUser, "LDAP user");
            englishTable.Add(Name.LicenseDateExpired, "Limited by date evaluation license has expired. Expiration date {0}.");
            englishTable.Add(Name.LicenseDaysExpired, "Limited by days evaluation license has expired.");
            englishTable.Add(Name.LicenseNotFound, "Plastic SCM server can't work without a license file.");
            englishTable.Add(Name.LicenseRemotelyDisabled, "Your auto-renewal license has been disabled by an administrator. Please contact support@vcs-vendor.example for further info.");
            // {0} is the license kind and {1} the edition. Both sit in the middle of the sentence
            // with no quotes, so they should be words that read naturally there.
            englishTable.Add(Name.LicenseVersionInvalid, "Can't use a {0} license with a {1} edition of Plastic SCM.");
            englishTable.Add(Name.ListLocksByRepNotSupported, "The server {0} doesn't support listing locks by repository. Please upgrade the server to use Smart Locks feature.");
            englishTable.Add(Name.LkNotFound, "Couldn't find a link of type {0}.");
            englishTable.Add(Name.LoadSpec, "Can't load the given spec.");
            englishTable.Add(Name.LoadedTwiceConflict, "Item loaded twice conflict");
            englishTable.Add(Name.MergeBrNecessary, "Can't perform a merge if no checkout branch is specified.");
            englishTable.Add(Name.MergeDestRevNotCo, "The destination revision of a mergebranch must be checked out!.");
            englishTable.Add(Name.MergeCouldNotCheckRules, "Cannot perform the merge. The Merge Rules system can't be initialized. Something unexpected happened. Contact support.");
            // Slot order differs across the Merge Rules messages. In this entry, NoMatch and
            // NoMergeRequest, {0} is the branch being merged and {1} the target. In
            // NotFromChildren and NotFromParent, {0} is the target and {1} the incoming branch.
            // Passing the same argument order to all five would swap the names in two of them.
            englishTable.Add(Name.MergeDidNotSatisfyRulesSrcBranchWasNotReviewed, "Cannot perform the merge because of the Merge Rules. Review the branch '{0}' to merge it to '{1}'.");
            englishTable.Add(Name.MergeDidNotSatisfyRulesNoMatch, "The current Merge Rules configuration doesn't allow branch '{0}' to be merged into '{1}'.");
            englishTable.Add(Name.MergeDidNotSatisfyRulesNotFromChildren, "The current Merge Rules configuration only allows merges to branch '{0}' from its children, and branch '{1}' isn't a direct child.");
            englishTable.Add(Name.MergeDidNotSatisfyRulesNotFromParent, "The current Merge Rules configuration only allows merges to branch '{0}' from its parent, and branch '{1}' isn't its parent branch.");
            englishTable.Add(Name.MergeDidNotSatisfyRulesNoMergeRequest, "Cannot perform the merge because of the Merge Rules. Branch '{0}' needs an open merge request to '{1}'.");
            englishTable.Add(Name.MergeRulesBypassNotAllowed, "Only the server administrator can bypass the Merge Rules.");
            englishTable.Add(Name.MergeDstMustBeCo, "Merge destination is not checked out: ObjectId {0}.");
            // {0} is the changeset that must be merged in and {1} the one currently loaded. With
            // (15, 12) the opening reads "A merge is needed from changeset 15 to changeset 12
            // ...".
            englishTable.Add(Name.MergeNeeded, "A merge is needed from changeset {0} to changeset {1} (the changeset you are currently loading) in order to checkin. The checkin operation cannot continue. It is necessary to solve the conflicts by merging your current workspace contents with the latest contents of the branch you are currently working on. Then, you can retry the checkin operation.");
            englishTable.Add(Name.MergeNotLocateDestRev, "Can't locate destination revision of merge operation.");
            englishTable.Add(Name.MergeOpsCannotBeApplied, "The following merge operations cannot be applied: {0}");
            // Inside a verbatim string, each pair "" produces one double quote, so the value
            // contains "Merge-to" and "Merge from" in double quotes. {0} follows a literal cs: and
            // {1} a literal br:, so both should be bare values.
            englishTable.Add(Name.MergeToFoundConflicts, @"The ""Merge-to"" operation cannot be executed because the merge from changeset cs:{0} to branch br:{1} has conflicts.
        It is necessary to run a ""Merge from"" operation from a workspace to resolve those conflicts.");
            // Same layout and arguments as the entry above. Only the first sentence changes,
            // naming encrypted file conflicts as the cause.
            englishTable.Add(Name.MergeToFoundEncryptedConflicts, @"The ""Merge-to"" operation cannot be executed because the merge from changeset cs:{0} to branch br:{1} has file conflicts that cannot be resolved as they are encrypted.
        It is necessary to run a ""Merge from"" operation from a workspace to resolve those conflicts.");
            englishTable.Add(Name.MergeTypeNotFound, "Can't find the merge type");
            englishTable.Add(Name.MergeUpdateWithLocallyChanged, "The update operation cannot be performed because an item locally changed exists: {0}. Please try a merge.");
            englishTable.Add(Name.MergeWithNotLoadedDestRev, "Merge destination revision can't be 'not loaded'.");
            // Three quoted slots: the supplied id, the organization, and the id already stored.
            // ("x", "acme", "y") reads "Genesis ID 'x' for organization 'acme' doesn't match
            // existing 'y'."
            englishTable.Add(Name.MigratedOrganizationGenesisIdMismatch, "Genesis ID '{0}' for organization '{1}' doesn't match existing '{2}'.");
            englishTable.Add(Name.MissingExternalStorageConfiguration, "The revision data is stored on an external storage, but no external storage was defined. Please add the external storage configuration on the server database configuration.");
            englishTable.Add(Name.MissingOrganization, "No organization has been provided. You need to work against a specific organization.");
            englishTable.Add(Name.MkAlreadyExists, "The label {0} already exists.");
            englishTable.Add(Name.MsgError, "Error: ");
            englishTable.Add(Name.MsgNoSelector, "There is no selector for this workspace. {0}");
            englishTable.Add(Name.NoApplicationToOpen, "There is no application selected to open the specified file {0}.");
            englishTable.Add(Name.NoCoBrFound, "No checkout branch found.");
            // Three slots in order: source changeset, destination changeset, repository.
            // MergeDstChangesNotAllowed near the end uses the same order.
            englishTable.Add(Name.NoCommonAncestor, "Cannot merge from source changeset {0} to destination changeset {1} in the repository {2}. A common ancestor could not be found. Make sure that you replicated the branch containing it.");
            englishTable.Add(Name.NoCommonAncestorBasedOnId, "The common ancestor can't be computed based on a revision Id.");
            englishTable.Add(Name.NoContactRepInSelector, "Could not contact repository in selector: {0}.");
            englishTable.Add(Name.NoDataInDomain, "Can't search groups in this domain. Invalid domain. ({0}).");
            englishTable.Add(Name.NoDatabaseConfiguration, "There is no database configuration for the requested provider: {0}.");
            englishTable.Add(Name.NoDomainControllerInAdworkingmode, "Couldn't find a domain controller in session {0}. This account might not configured under an Active Directory Server. Change your configuration to LDAPWorkingMode and set LDAP credentials.");
            englishTable.Add(Name.NoPreviousRevisionAvailable, "There is no previous revision for this item.");
            // Marked verbatim, but it is a single line with no backslashes or doubled quotes, so
            // its value is the same as a regular string would give. {0} is the object and {1} an
            // example of a full specification.
            englishTable.Add(Name.NoRepForClientSpec, @"Can't find repository for object '{0}'. The command has to either include a full object specification (including repository) like '{1}' or be run inside a workspace.");
            englishTable.Add(Name.NoRootRevision, "Can't find the root revision. Id: {0}.");
            englishTable.Add(Name.NoRowsInQuery, "The query did not return any row");
            englishTable.Add(Name.NoSelectorOnWks, "Trying to work with an empty workspace selector.");
            englishTable.Add(Name.NoSuchObject, "Can't get the GoupInfoObject.");
            englishTable.Add(Name.NoSuchUser, "No such user: {0}.");
            englishTable.Add(Name.NoWorkspaceSelected, "There is no workspace selected.");
            englishTable.Add(Name.NotChangedInCurrentWorkspace, "The item '{0}' is not changed in current workspace");
            englishTable.Add(Name.NotEmptyIostatsFolder, "Error: disk test path not empty. Path: {0}");
            englishTable.Add(Name.NotEnoughDiskSizeIostatsFolder, "Error: not enough disk space to perform disk test. Please specify another path or free up disk space. Path: {0}");
            englishTable.Add(Name.NotFoundGroupInGroupList, "Referenced group '{0}' has not been found in group list.");
            englishTable.Add(Name.NotFoundUserInUserList, "Referenced user '{0}' has not been found in user list.");
            englishTable.Add(Name.NotGroupedUsersKey, "NOT GROUPED USERS");
            englishTable.Add(Name.NotImplementedYet, "Not implemented yet.");
            englishTable.Add(Name.NotLoaded, "{0} can't be loaded in the current workspace.");
            englishTable.Add(Name.NotValidDirectoryconflicttype, "Param type must be a valid DirectoryConflictType defined element.");
            englishTable.Add(Name.NotValidFileconflictty, "Param type must be a valid FileConflictType defined element.");
            englishTable.Add(Name.NotValidQuery, "Invalid query.");
            englishTable.Add(Name.NotValidSpecializedtype, "Remove type isn't a valid type for SpecializeType method.");
            englishTable.Add(Name.NullPath, "Path cannot be null.");
            englishTable.Add(Name.NullRevInfoNoSelector, "Could not obtain revision info for root item. Trying to work with an empty selector?.");
            englishTable.Add(Name.ObjectLocked, "The object is currently locked. Try later. {0}.");
            // The slots appear as {1} before {0}, so arguments follow their index, not their
            // position in the text. ("ws1", "update") reads "An existing update operation has
            // locked the workspace 'ws1'. Please wait for the update operation to finish."
            englishTable.Add(Name.WorkspaceLocked, "An existing {1} operation has locked the workspace '{0}'. Please wait for the {1} operation to finish.");
            englishTable.Add(Name.OidcStateAuthenticationPending, "The OpenID authentication is not finished.");
            englishTable.Add(Name.SamlStateAuthenticationPending, "The SAML authentication is not finished.");
            englishTable.Add(Name.ObjectWithoutGuid, "The guid for the object {0} has not been found.");
            englishTable.Add(Name.OnlyAdminCanAcceptCert, "Only the server administrator can accept a certificate on the server.");
            englishTable.Add(Name.OnlyAdminCanExecuteAdminCommand, "Only the server administrator can execute an admin command.");
            englishTable.Add(Name.OnlyAdminCanFetchWithNoData, "Only the server administrator can fetch with no data.");
            englishTable.Add(Name.OnlyAdminCanCreateRemoveLocks, "Only the server administrator can create or remove locks.");
            englishTable.Add(Name.OnlyAdminCanRenewLicense, "Only the server administrator can renew the license.");
            englishTable.Add(Name.OnlyAdminCanSetServerEncryption, "Only the server administrator can configure the encryption for a server.");
            englishTable.Add(Name.OperationCanceled, "Operation canceled by user.");
            englishTable.Add(Name.OperationNotApplicableToWorkspaces, "This operation is not applicable to workspaces.");
            englishTable.Add(Name.OrganizationAlreadyExists, "Organization '{0}' already exists.");
            englishTable.Add(Name.OrganizationDbCannotBeCreated, "The DB '{0}' for organization '{1}' cannot be created. Please try again later. If the problem persists, please contact with support.");
            englishTable.Add(Name.OrganizationDoesNotExist, "Organization '{0}' doesn't exist.");
            englishTable.Add(Name.OrganizationIsDisabled, "Organization '{0}' is disabled. Please activate it from your dashboard at vcs-vendor.example. Do not hesitate to contact us at support@vcs-vendor.example if you have any questions.");
            englishTable.Add(Name.OrganizationIsDeleting, "Organization '{0}' is no longer available. Do not hesitate to contact us at support@vcs-vendor.example if you have any questions.");
            englishTable.Add(Name.OrganizationIsMissing, "Missing organization. No organization found in the call.");
            englishTable.Add(Name.OrganizationIsMigrating, "We're currently upgrading cloud organization '{0}'. This process can take several hours, please try again later. For more information please contact support at support@vcs-vendor.example.");
            englishTable.Add(Name.OrganizationInvalidStatus, "Invalid status '{0}' in organization '{1}'.");
            englishTable.Add(Name.OrganizationMembersEmpty, "Unable to retrieve Cloud authentication information. Please try again later. Contact us at support@vcs-vendor.example if the problem persists.");
            englishTable.Add(Name.OrganizationWithIdDoesNotExist, "Organization with ID {0} doesn't exist.");
            englishTable.Add(Name.OrganizationsFileNotFound, "Organizations cannot be used since the file '{0}' was not found.");
            // {0} is the count of orphan folders found, and "Only 1 (the root)" is fixed text. A
            // count of 3 gives "3 orphan folders detected in tree. Only 1 (the root) is expected",
            // with no final period.
            englishTable.Add(Name.OrphanFoldersDetected, "{0} orphan folders detected in tree. Only 1 (the root) is expected");
            englishTable.Add(Name.OrphanTransaction, "A previous operation was not properly finished. Please try again.");
            englishTable.Add(Name.OwnerKey, "OWNER");
            englishTable.Add(Name.ParameterNotPresent, "Parameter {0} is not present or is not valid.");
            englishTable.Add(Name.ParentCo, "The parent directory {0} must be checked out to add {1}.");
            englishTable.Add(Name.ParentCoToRemove, "To remove {0} the parent directory must be checked out.");
            englishTable.Add(Name.ParentCoToRestore, "The parent directory {0} must be checked out to restore {1}.");
            englishTable.Add(Name.ParentDirectoryMustBeCheckedoutToMove, "To move {0} the parent directory must be checked out.");
            englishTable.Add(Name.ParentNotInRep, "Item {0} can't be added to repository because its parent {1} can't be loaded.");
            englishTable.Add(Name.ParentRepositoryDoesNotExist, "Module can't be created because parent repository doesn't exist.");
            // The four secured-path conflict messages are verbatim strings with no placeholders.
            // Their blank lines are truly empty, and the other continuation lines keep their
            // leading spaces. The create and update variants differ only in the verb of the first
            // sentence and in their closing advice.
            englishTable.Add(Name.PathAlreadyExistsBranchesCreate, @"Unable to create the secured path. There is another secured path (without tag) applied to the same list of branches.

        A secured path is identified by its path and either an identificative tag or a list of branches when there is no tag.

        Please modify the list of branches of the secured path you are about to create, or modify the equivalent secured path already created.");
            englishTable.Add(Name.PathAlreadyExistsBranchesUpdate, @"Unable to update the secured path. There is another secured path (without tag) applied to the same list of branches.

        A secured path is identified by its path and either an identificative tag or a list of branches when there is no tag.

        Please modify the list of branches of the secured path you are about to change, or modify the equivalent secured path.");
            englishTable.Add(Name.PathAlreadyExistsTagCreate, @"Unable to create the secured path. There is another secured path with the same tag.

        A secured path is identified by its path and either an identificative tag or a list of branches when there is no tag.

        Please use a different tag name for the secured path you are about to create.");
            englishTable.Add(Name.PathAlreadyExistsTagUpdate, @"Unable to update the secured path. There is another secured path with the same tag.

        A secured path is identified by its path and either an identificative tag or a list of branches when there is no tag.

        Please use a different tag name for the secured path you are about to change.");
            englishTable.Add(Name.PathNotInRep, "The secured path can't be created. The path is under an xlink. Use the path permissions dialog of the xlinked repository: {0}.");
            // A verbatim string whose closing quote sits on the next line. The value therefore
            // ends with a line break and trailing spaces after the second sentence. {0} is the
            // path the user supplied.
            englishTable.Add(Name.PathSpecMultipleMatches, @"Specified secured path: {0} matches with several secured path instances. Please provide a full secured path spec ( 'path#tag' or 'path' with '--branches=list_of_branches' argument ).
           ");
            englishTable.Add(Name.ProblemLoadingExtension, "There was a problem loading an extension.");
            englishTable.Add(Name.PrunedMergeLocalChgsCannotBeApplied, "The merge cannot be done because some local changes cannot be processed. Most likely, you don�t have the proper permissions to make changes in some of the paths involved. Check the server log for more information.");
            englishTable.Add(Name.PrunedDiffNotAllowed, "You don't have permissions to see all the differences. The current operations needs to see them all in order to continue. Please, review your path permissions and try again.");
            englishTable.Add(Name.PrunedDiffLocalChgsCannotBeApplied, "The diff with local changes cannot be calculated because some local changes cannot be processed. Most likely, you don�t have the proper permissions to make changes in some of the paths involved. Check the server log for more information.");
            // {0} is the path, in quotes, and {1} a bare changeset number placed after a literal
            // cs:. ("/art", 40) reads "... inside the path '/art' in the cs:40."
            englishTable.Add(Name.PrunedTreeNotAllowed, "You don't have permissions to read the whole content inside the path '{0}' in the cs:{1}. The current operations needs to read the whole tree in order to continue. Please, review your path permissions and try again.");
            englishTable.Add(Name.PurgeCanOnlyBeExecutedByItsOwner, "Only the author can execute the purge.");
            englishTable.Add(Name.PurgeCanOnlyBeDeletedByItsOwner, "Only the author or the server administrator can delete the purge.");
            englishTable.Add(Name.PushAllNotAllowedWithMissingData, "Can't push the repository because the data of some of its revisions is missing (probably replicated with --nodata). Please hydrate the branches without data and try again (check the help of cm replicate hydrate).");
            // The only slot is the branch, in quotes. The repository-wide variant just above has
            // no slot, because it names no branch.
            englishTable.Add(Name.PushBrNotAllowedWithMissingData, "Can't push '{0}' because the data of some of its revisions is missing (probably replicated with --nodata). Please hydrate the branch and try again (check the help of cm replicate hydrate).");
            englishTable.Add(Name.ReadBlobError, "The data for revision {0} (segment {1}) cannot be read from rep {2}.");
            englishTable.Add(Name.RenameModuleDifferentRep, "You can't rename this module to a different repository, because it was created in a server running a version older than 11.0.16.8860.");
            englishTable.Add(Name.RenameModuleWithoutModuleName, @"You have to specify a module name to rename this module, because it was created in a server running a version older than 11.0.16.8860.
        Remember it is in the form repo / module.Example: default / module2.");
            // {0} is the repository and {1} the repository server. ("repo", "srv") reads "The
            // repository repo for repository server srv already exists."
            englishTable.Add(Name.RepAlreadyExists, "The repository {0} for repository server {1} already exists.");
            englishTable.Add(Name.RepCannotBeMovedInsideItself, "The repository '{0}' cannot be moved inside itself '{1}'.");
            englishTable.Add(Name.RepDoesntExist, "The repository {0} doesn't exist. Probably, it was deleted and you are working with out-of-date metadata in the client side.");
            englishTable.Add(Name.RepDoesntHaveRootItem, "Fatal, repository does not contain a root item.");
            englishTable.Add(Name.RepNeeded, "The current path is not inside a workspace. Please specify a repository using the --repository option.");
            englishTable.Add(Name.RepNotFound, "The specified repository couldn't be found: {0}.");
            englishTable.Add(Name.RepNotMatched, "No repository matched the expression: {0}.");
            englishTable.Add(Name.RepdbDoesntExist, "The repository database {0} doesn't exist on the database backend.");
            englishTable.Add(Name.RepdbIdIncorrect, "The id specified in the repository database {0} is not correct. It should be a number.");
            englishTable.Add(Name.RepdbNameIncorrect, "The specified repository database {0} doesn't have a correct name. It should start with {1}.");
            englishTable.Add(Name.ReplicationBrCantbelinked, "The branch {0} (id:{1}) can't be linked. Aborting.");
            // Four slots: parent branch, child branch, the child's id and the child's guid. The id
            // and guid describe {1}, not the parent in {0}.
            englishTable.Add(Name.ReplicationBrParentCantbelinked, "The parent branch {0} of the branch {1} (id:{2} guid:{3}) can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationChangesetdoesntexist, "The specified changeset ({0}) to be used as starting point on replication doesn't exist. Aborting.");
            englishTable.Add(Name.ReplicationCsetBranchCantbelinked, "The branch {0} of the changeset {1} (guid:{2}) can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationCsetCantbelinked, "The changeset {0} can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationCsetParentCantbelinked, "The parent changeset {0} of the changeset {1} (guid:{2}) can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationCsetRootrevCantbelinked, "The root revision {0} of the changeset {1} (guid:{2}) can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationDataCorrupted, "Replication data is corrupted and the operation can't be completed. Specific error: '{0}'.");
            englishTable.Add(Name.ReplicationDataEof, "Can't read more data: End of file.");
            englishTable.Add(Name.ReplicationDirRevCantbelinked, "The directory revision {0} can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationErrorTryingtosetupauthdatafromfileFiledoesntexist, "Error trying to set up authentication mode from file. File {0} doesn't exist.");
            englishTable.Add(Name.ReplicationErrorTryingtosetupauthdatafromfileNodata, "Error trying to set up authentication mode from file. No data on file {0}.");
            englishTable.Add(Name.ReplicationErrorWrongauthmode, "Wrong authentication mode specified. {0}.");
            englishTable.Add(Name.ReplicationErrorWrongentryintranslationtable, "Error in translation table at line {0}.");
            englishTable.Add(Name.ReplicationItemCantbelinked, "The item {0} (id:{1}) can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationLabelCantbelinked, "The label {0} (id:{1}) can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationLinkCantbelinked, "The link {0} (id:{1}) can't be linked. Aborting.");
            // {0} is the name that already existed, and {1} the new name under which the entry was
            // created. The label message below uses the same two slots.
            englishTable.Add(Name.ReplicationMsgBranchRenamed, "The branch {0} already existed with a different ID, it has been created and renamed to {1}");
            englishTable.Add(Name.ReplicationMsgLabelRenamed, "The label {0} already existed with a different ID, it has been created and renamed to {1}");
            englishTable.Add(Name.ReplicationParentbranchdoesntexist, "The parent of branch to clone {0} ({1}) doesn't exist. Aborting.");
            englishTable.Add(Name.ReplicationRevCsetCantbelinked, "The changeset {0} of the revision {1} (guid:{2}) can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationRevItemCantbelinked, "The item {0} of the revision {1} (guid:{2}) can't be linked. Aborting.");
            englishTable.Add(Name.ReplicationRevParentCantbelinked, "The parent revision {0} of the revision {1} (guid:{2}) can't be linked. Aborting.");
            englishTable.Add(Name.RepositoriesDontMatch, "The specified repositories don't match.");
            englishTable.Add(Name.RepositoryWasntUpgradedCorrectly, "The repository {0} wasn't upgraded correctly, it can't be used until the problem is solved.");
            englishTable.Add(Name.RepspecsDontMatch, "The changeset spec or path and the label spec don't refer to the same repository.");
            englishTable.Add(Name.RequestWkNotFound, "Requested workspace cannot be found.");
            englishTable.Add(Name.ResolvespecItemNotFound, "Item not found ({0}) in resolveSpec.");
            englishTable.Add(Name.RestoreItemidAlreadyExists, "This item already exist on this path. It's not needed to restore it.");
            englishTable.Add(Name.RestoreItemnameAlreadyExists, "Another item has this name on this path. A new name must be selected.");
            englishTable.Add(Name.RevIsNotANumber, "Specified revision is not a number: {0}.");
            englishTable.Add(Name.RevNoCreated, "A new revision couldn't be created. {0}.");
            englishTable.Add(Name.RevNotCreatedForCopy, "Couldn't create a new revision for copy operation.");
            englishTable.Add(Name.RevNotFoundInRep, "Revision {0} not found in repository {1}.");
            englishTable.Add(Name.RevisionCantBeFound, "Can't find revision {0}.");
            // Four slots: the revision, the changeset, and the two paths where it appears. ("r",
            // 7, "/a", "/b") reads "The revision r is loaded twice on changeset 7, at '/a' and
            // '/b'."
            englishTable.Add(Name.RevisionLoadedTwiceOnTree, "The revision {0} is loaded twice on changeset {1}, at '{2}' and '{3}'. Please contact with support.");
            englishTable.Add(Name.RevisionNotCo, "The revision {0} is not checked out.");
            englishTable.Add(Name.RevisionToReloadNotFound, "The revision to reload was not found");
            englishTable.Add(Name.ReviewerGroupMemberStatusUpdateNotSupported, "The server {0} doesn't support changing the review status for users who are not in the reviewer list. Please add yourself to the reviewer list, or upgrade the server.");
            englishTable.Add(Name.RevtreeNoRevsToShow, "Can't show revision tree for item {0}.");
            // The text uses {1} and {2} before {0}, so three arguments are needed in index order:
            // Genesis Org id, supplied name, migrated name. ("g", "a", "b") reads "Specified
            // organization name 'a' doesn't match the migrated organization name 'b' for Genesis
            // Org ID 'g'."
            englishTable.Add(Name.RollbackMigratedOrganizationNameMismatch, "Specified organization name '{1}' doesn't match the migrated organization name '{2}' for Genesis Org ID '{0}'.");
            englishTable.Add(Name.RollbackMigratedOrganizationInvalid, "Migration of Unity organization '{0}' can't be rolled back - it wasn't migrated before.");
            // {0} is how many root items were found. For example, 2 reads "RootItem must be unique
            // in the repository. 2 has been located."
            englishTable.Add(Name.RootitemNumLocated, "RootItem must be unique in the repository. {0} has been located.");
            englishTable.Add(Name.SaveBeforeAdd, "You need to save it before add it to Plastic.");
            // Four slots: a version kind, the server kind, the current version, and the required
            // version. The value ends with a space after the final period, and that space is part
            // of the string.
            englishTable.Add(Name.ScriptVersionNotValid, "The {0} version of {1} server is {2}. Please upgrade it to the {3} version. ");
            englishTable.Add(Name.SecuredPathMovedCollission, "The move from '{0}' to '{1}' is not allowed because the existing user permissions are different between the source path and destination path.");
            englishTable.Add(Name.SecurityAccessTokenDoesNotExist, "The access token '{0}' does not exist or does not belong to you.");
            englishTable.Add(Name.SecurityAccessTokenExpired, "The access token '{0}' expired.");
            englishTable.Add(Name.SecurityCantActivateUser, "You don't have permissions to activate user {0}. You need to be repository server administrator in order to be allowed to complete this operation.");
            englishTable.Add(Name.SecurityCantArchive, "You don't have permissions to archive revisions. You need to be repository server administrator in order to be allowed to complete this operation.");
            englishTable.Add(Name.SecurityCantCreateAccessToken, "You don't have permissions to create access tokens. If you believe this to be an error, please contact your server administrator.");
            englishTable.Add(Name.SecurityCantDeactivateUser, "You don't have permissions to deactivate user {0}. You need to be repository server administrator in order to be allowed to complete this operation.");
            englishTable.Add(Name.SecurityCantInheritItself, "An object can't inherit from its own ACL. Recursion found.");
            englishTable.Add(Name.SecurityCantMergeChange, "You don't have permissions to perform this merge. You don't have read permission for certain changes in the source contributor.");
            englishTable.Add(Name.SecurityCantUpdateReviewStatus, "You don't have permission to update the status of the review. Only a reviewer or the repository server administrator can do it.");
            englishTable.Add(Name.SecurityCantRevealAccessToken, "You don't have permissions to reveal access tokens. If you believe this to be an error, please contact your server administrator.");
            englishTable.Add(Name.SecurityCantRunExecquery, "Only administrators can execute 'execquery'. You're not an administrator so you can't run 'execquery'.");
            englishTable.Add(Name.SecurityIdUnknown, "The user id {0} is unknown and it cannot be translated.");
            englishTable.Add(Name.SecurityIncompatibleObjects, "The object you have specified cannot inherit from the parent object. They are not compatible.");
            englishTable.Add(Name.SecurityInvalidPassword, "Invalid password. Review your user/password configuration.");
            englishTable.Add(Name.SecurityTokenExpired, "The auth token expired. User: {0}.");
            englishTable.Add(Name.SecurityNewParentInheritsFromChild, "The object already inherits its security from the destination object. Recursion found.");
            englishTable.Add(Name.SecurityNoPermForOperation, "You don't have permissions for operation {0}.");
            // {0} is a permission name placed before the word "permission", and {1} is the path.
            // ("checkin", "/src") reads "You don't have checkin permission on /src." The
            // repository variant on the next line has the same layout.
            englishTable.Add(Name.SecurityNoPermForPathOperation, "You don't have {0} permission on {1}.");
            englishTable.Add(Name.SecurityNoPermForRepoOperation, "You don't have {0} permission for repository {1}.");
            englishTable.Add(Name.SecurityNoPermToCreateSuchSecuredPath, "You don't have permission to create the secured path {0} on the specified repository and branches.");
            englishTable.Add(Name.SecurityObjectDoesntHaveAcl, "The object doesn't own an ACL. Try selecting its parent.");
            englishTable.Add(Name.SecuritySeidIsInherited, "The SEID is inherited. It can't be removed in this ACL.");
            englishTable.Add(Name.SecuritySeidNotInAclCantRemove, "The specified SEID was not found in the object ACL. Check whether it is inherited.");
            // Three separate unknown-name messages, for a user or group, a group only, and a user
            // only. Each puts the bare name inside single quotes in {0}.
            englishTable.Add(Name.SecurityUserGroupUnknown, "Unknown user or group: '{0}'. Please have in mind that user/group names are case sensitive!");
            englishTable.Add(Name.SecurityGroupUnknown, "Unknown group: '{0}'. Please have in mind that group names are case sensitive!");
            englishTable.Add(Name.SecurityUserInactive, "The user {0} appears as an inactive user because his/her license has been deactivated. Please activate it and then try again.");
            englishTable.Add(Name.SecurityUserUnknown, "Unknown user: '{0}'. Please check your current credentials. Remember that user names are case-sensitive!");
            englishTable.Add(Name.SelFewInfo, "Current selector does not contain enough information to perform checkin for item {0}.");
            englishTable.Add(Name.SelFewInfo2, "Current selector does not select any suitable revision for item {0}.");
            englishTable.Add(Name.SelNotHaveCo, "Current selector does not provide a checkout branch for item {0}.");
            englishTable.Add(Name.SelectorhandlerNoWkMatchRequest, "SelectorHandler: no workspace matches request.");
            englishTable.Add(Name.SelectorhandlerNoWkidMatch, "SelectorHandler: no workspace matches the specified id: {0}.");
            englishTable.Add(Name.ServerEncryptionAlreadyDefined, "The encryption for server '{0}' cannot be configured because it has already been configured.");
            englishTable.Add(Name.ServerEncryptionNeeded, "The server '{0}' requires encryption, but your server is not configured with the encryption key. To configure your local server make sure you become the admin of the server (owner), try again and you will be asked to enter encryption key. Otherwise, ask your sysadmin or search 'Encrypt all data' in the online docu.");
            // The slots are reversed relative to their order in the text: {1} is the key and {0}
            // the server. Arguments ("srv", "k1") read "The encryption key 'k1' for server 'srv'
            // cannot be read."
            englishTable.Add(Name.ServerEncryptionWrongKey, "The encryption key '{1}' for server '{0}' cannot be read. For more information check the server log.");
            englishTable.Add(Name.ServiceNotInitialized, "The requested Plastic SCM operation is not yet available. Server is starting up or running upgrade operations.");
            englishTable.Add(Name.SetRepositoryHashingAlgorithmNotSupportedByServer, "The server {0} doesn't support setting the hashing algorithm per repository. This operation requires a newer version of the Unity Version Control server.");
            englishTable.Add(Name.ShellParserQuoteError, "Command arguments parse error. Check the quotes: {0}");
            englishTable.Add(Name.SizelimitExceeded, "A LDAP query has exceeded the maximum allowed number of objects returned on a single search result. You must configure your LDAP server to increase this value.");
            englishTable.Add(Name.SotSpecDoesNotExist, "The object {0} does not exist.");
            englishTable.Add(Name.SourceSameAsDest, "The item is being moved to its current directory. Won't continue.");
            englishTable.Add(Name.Spanish, "Spanish");
            englishTable.Add(Name.SrcNotFound, "Source object not found.");
            englishTable.Add(Name.SwitchSelectorErrorInvalidRule, "Invalid switch to branch/label/changeset rule specified");
            englishTable.Add(Name.SyncAttributeUnparseable, "The git sync repository attribute cannot be properly parsed.");
            englishTable.Add(Name.SyncMissingParentChangeset, "The parent changeset of the changeset(s) {0} has not been replicated to this repository. This changeset and its descendants cannot be synchronized. Please exclude the involved branches or replicate the missing changesets.");
            // Four slots, forming two pairs joined by a literal " - ". ("a", "b", "c", "d")
            // produces "'a - b' and 'c - d'".
            englishTable.Add(Name.SyncReplicaDifferentSources, "Cannot replicate because the two Unity VCS repositories are in sync with git (or replicated from the originally synced repos). Only one repo can be in sync at the time. The repositories originally synchronized are '{0} - {1}' and '{2} - {3}'. Please contact support for further info.");
            englishTable.Add(Name.TaskUrlNotValid, "The {0} has not been found or its version is not compatible.");
            englishTable.Add(Name.TestConnectionNotAvailable, "Test connection not available. Probably the server and client configuration mode are not the same.");
            englishTable.Add(Name.TooManyFailedAuthenticationAttempts, "Too many failed authentication attempts. Please try again later.");
            // The square brackets are literal text around each slot: {0} is the duplicated child
            // and {1} its parent. ("x", "/d") gives "Duplicated child [x]. Parent [/d]".
            englishTable.Add(Name.TreeCantAddDuplicatedName, "Can't add an entry with the same name. Duplicated child [{0}]. Parent [{1}]");
            // Like GenericException, the whole text is {0}, so the message is exactly the
            // argument's string form, and empty for null.
            englishTable.Add(Name.TriggerErrorMsg, "{0}");
            // The two slots are joined by a literal hyphen, in the same way as the trigger error
            // entries earlier.
            englishTable.Add(Name.TriggerInvalidPosition, "The specified position already exists for the type {0}-{1}.");
            englishTable.Add(Name.TriggerNotExists, "The specified trigger does not exist.");
            // Three slots: the item and the two paths it was requested from. ("12", "/a", "/b")
            // ends "... different paths '/a' '/b'." with the connecting word between the two
            // quoted paths kept as written.
            englishTable.Add(Name.TryingToLockTwice, "Can't perform an exclusive lock of the same item ({0}) from different paths '{1}' y '{2}'.");
            // The \" escapes put literal double quotes around {0}, so the raw error text appears
            // quoted inside the sentence.
            englishTable.Add(Name.UnexpectedError, "There has been an unexpected error \"{0}\". For more information check the server log.");
            englishTable.Add(Name.UnexpectedUnknownErrorOnServer, "An unexpected error has occurred on server. For more information check the server log.");
            // In the four organization messages, {0} is placed into a path segment of the web
            // address. Composite formatting inserts the value as given and does no URL escaping.
            englishTable.Add(Name.UnityOrgPermissionsInheritanceChangesNotAllowed, "Changes to permissions inheritance are not allowed in Unity Organizations. To manage access control in your organization, please open https://cloud.vcs-vendor.example/home/organizations/{0}/projects/default/devops/overview in your browser.");
            englishTable.Add(Name.UnityOrgPermissionsOverrideNotAllowed, "Overriding permissions is not allowed in Unity Organizations. To manage access control in your organization, please open https://cloud.vcs-vendor.example/home/organizations/{0}/projects/default/devops/overview in your browser.");
            englishTable.Add(Name.UnityOrgProjectRepOperationNotAllowed, "Unity Organizations require Projects to be managed in the Cloud Dashboard. Please open https://cloud.vcs-vendor.example/home/organizations/{0}/projects/default/devops/overview in your browser to continue.");
            englishTable.Add(Name.UnityOrgSecurityOperationNotAllowed, "This security operation is not allowed in Unity Organizations for the target object. To manage access control in your organization, please open https://cloud.vcs-vendor.example/home/organizations/{0}/projects/default/devops/overview in your browser.");
            englishTable.Add(Name.UnknownHashAlgorithmType, "Unknown hash algorithm type '{0}'");
            englishTable.Add(Name.UpCantAddGroupToItself, "A group can't be added to itself.");
            englishTable.Add(Name.UpCantCreateNewGroupWithMembers, "Can't create a new user with members.");
            englishTable.Add(Name.UpCorruptGroupInfo, "Group information is corrupt: '{0}'.");
            englishTable.Add(Name.UpCorruptUserInfo, "User information is corrupt: '{0}'.");
            // The group messages take the group as {0} and the contained group or user as {1}.
            // ("devs", "ana") gives "Group 'devs' already contains user 'ana'."
            englishTable.Add(Name.UpGroupAlreadyContainsGroup, "Group '{0}' already contains group '{1}'.");
            englishTable.Add(Name.UpGroupAlreadyContainsUser, "Group '{0}' already contains user '{1}'.");
            englishTable.Add(Name.UpGroupAlreadyExists, "Group '{0}' already exists.");
            englishTable.Add(Name.UpGroupDoesntContainsGroup, "Group '{0}' does not contain group '{1}'.");
            englishTable.Add(Name.UpGroupDoesntContainsUser, "Group '{0}' does not contain user '{1}'.");
            englishTable.Add(Name.UpGroupNotExists, "Group '{0}' does not exist.");
            englishTable.Add(Name.UpInvalidCredentials, "Invalid credentials, username or password are not valid.");
            englishTable.Add(Name.UpInvalidGroupname, "Invalid group name '{0}'.");
            englishTable.Add(Name.UpInvalidPassword, "Invalid password.");
            englishTable.Add(Name.UpInvalidUsername, "Invalid user name '{0}'.");
            englishTable.Add(Name.UpPassword, "Password");
            englishTable.Add(Name.UpUserAlreadyExists, "User '{0}' already exists.");
            englishTable.Add(Name.UpUserNotExists, "User '{0}' does not exist.");
            englishTable.Add(Name.UpUsername, "Username");
            englishTable.Add(Name.UpdateGetRevinfo, "Could not get revision information for {0}. You may be referencing a non-existing item/branch/label. Or this element could not be labeled with chosen label, or you don't have read/view permission.");
            englishTable.Add(Name.UpdateToLatestNotValidCurrentBranch, "Your workspace is loading a non-existing branch, changeset, label or shelveset. It is likely that somebody else deleted it. Please switch your workspace to an existing branch, changeset, label or shelveset.");
            englishTable.Add(Name.UpgradeMoreOneRep, "More than one repserver used in the selector. This scenario is not supported by the workspace upgrade.");
            englishTable.Add(Name.UpgradeRunManualUpdate, "Workspace Upgrade: root directory can't be found in provious data. Workspace will appear as private items. Run a manual update.");
            // The upgrade messages fill only {0}, with the server. The minimum version each one
            // names is fixed text within the string.
            englishTable.Add(Name.UpgradeServerForNewCodeReviewError, "The server {0} doesn't support the new code review system. Please upgrade the server to version 8.0.16.3691 or higher.");
            englishTable.Add(Name.UpgradeServerTo1101610042ForMergeRequestError, "The server {0} doesn't support merge requests. Please upgrade the server to version 11.0.16.10042 or higher.");
            englishTable.Add(Name.UpgradeServerTo110168321ForNewCodeReviewError, "The server {0} doesn't support the new code review system. Please upgrade the server to version 11.0.16.8321 or higher.");
            englishTable.Add(Name.UpgradeServerTo110168767ForNewCodeReviewError, "The server {0} doesn't support the new code review system. Please upgrade the server to version 11.0.16.8767 or higher.");
            englishTable.Add(Name.UserAlreadyActivated, "The user {0} has been already activated.");
            englishTable.Add(Name.UserAlreadyDeactivated, "The user {0} has been already deactivated.");
            englishTable.Add(Name.UserLimitExceeded, "The maximum number of user for this edition has been exceeded.");
            englishTable.Add(Name.UserPassProviderConfigMissing, "User / password has not been configured. Please run the configuration wizard to set them up.");
            englishTable.Add(Name.UsersCannotObtained, "System users cannot be obtained.");
            englishTable.Add(Name.UsersExceeded, "The maximum number of licensed users has been exceeded.");
            englishTable.Add(Name.UvcsConnectionDoesntExist, "UVCS connection doesn't exist.");
            englishTable.Add(Name.VcsConnectionCannotBeRetrieved, "Cannot get the information of the VCS connection {0}.");
            englishTable.Add(Name.VcsConnectionNotFound, "The VCS connection {0} doesn't exist.");
            englishTable.Add(Name.VcsConnectionTokenCannotBeDecrypted, "The token of the VCS connection {0} cannot be decrypted.");
            englishTable.Add(Name.VcsConnectionTokenNotAvailable, "The VCS connection {0} cannot provide a credential.");
            englishTable.Add(Name.VcsRepositoryInUnityOrgMustBeUnderProject, "Repositories must be created under a project in Unity Organizations.");
            englishTable.Add(Name.ViewUnknown, "Unknown view type {0}");
            englishTable.Add(Name.WithoutMergeInfo, "DirectoryChanges haven't got the additional information for merge.");
            englishTable.Add(Name.WkAlreadyExists, "The workspace {0} ({1}) already exists.");
            // Three slots: workspace, user, machine. The next entry takes four: the containing
            // workspace, its machine, the nested workspace, and that workspace's user.
            englishTable.Add(Name.WkAlreadyExistsForUser, "The workspace {0} of user {1} on machine {2} already exists.");
            englishTable.Add(Name.WkContainsOtherWk, "Workspace {0} on machine {1} contains workspace {2}.");
            englishTable.Add(Name.WkContainsOtherWkOfUser, "Workspace {0} on machine {1} contains workspace {2} of user {3}.");
            englishTable.Add(Name.WkDoesntExist, "The workspace {0} does not exist.");
            englishTable.Add(Name.WktreeCorrupt, "The workspace metadata file ({0}) is corrupt. Please update the workspace.");
            englishTable.Add(Name.WorkbenchChangedWhileUpdating, "Cannot update the workbench '{0}' because it kept changing while the update was in progress. Try again.");
            // {0} is the workbench and {1} the target branch, both in quotes.
            englishTable.Add(Name.WorkbenchPublishBranchInUse, "Cannot publish the workbench '{0}' to the branch '{1}' because the branch is in use and does not end at the last publish of the workbench. Choose another branch name and try again.");
            englishTable.Add(Name.WorkbenchPublishFoundConflicts, "Cannot publish the workbench '{0}' because the branch '{1}' has new changes since the last update. Update the workbench, or publish to a new branch, and try again.");
            englishTable.Add(Name.WorkbenchUpdateCannotMerge, "Cannot update the workbench '{0}' because the incoming changes cannot be merged into it ({1}).");
            englishTable.Add(Name.WorkbenchUpdateCannotSolveConflicts, "Cannot update the workbench '{0}' because some of the conflicts between the incoming changes and the workbench changes cannot be solved automatically.");
            englishTable.Add(Name.WorkbenchUpdateFoundConflicts, "Cannot update the workbench '{0}' because the incoming changes conflict with the workbench changes. Choose how to solve the conflicts and try again.");
            englishTable.Add(Name.WorkbenchUpdatePublishNotFound, "Cannot update the workbench '{0}' because its last publish ({1}) no longer exists.");
            // Three slots: the workbench, its last publish, and the branch that publish must be
            // merged into.
            englishTable.Add(Name.WorkbenchUpdatePublishNotMerged, "Cannot update the workbench '{0}' because its last publish ({1}) is not merged into '{2}' yet. Merge the publish and try again, or update discarding the pending publish: the unmerged published changes will be discarded.");
            englishTable.Add(Name.WorkingModeDoesNotSupportUserPasswd, "The {0} working mode does not support user and password configuration.");
            englishTable.Add(Name.WorkingModeNotInicialized, "Security Working mode not initialized. Must be Name, Name+Id or LDAP.");
            englishTable.Add(Name.WorkingModeNotSupported, "The {0} users configuration is not supported on this platform.");
            englishTable.Add(Name.WorkspaceCheckinGateCheckFailed, "The project status has changed since it was last validated. Content cannot be published.");
            englishTable.Add(Name.WorkspaceNameAlreadyInUse, "Workspace name '{0}' is already in use.");
            englishTable.Add(Name.WorkspaceNoContentToPublish, "There is no content to publish.");
            englishTable.Add(Name.WorkspaceNotProperlyLinked, "The workspace is not properly linked.");
            englishTable.Add(Name.WorkspaceRepAlreadyShared, "Workspace '{0}' is already shared.");
            englishTable.Add(Name.WorkspaceRepAlreadyLocked, "Workspace '{0}' is already locked by other concurrent operation.");
            englishTable.Add(Name.WorkspaceShareNotFound, "Workspace '{0}' is not shared with user '{1}'.");
            englishTable.Add(Name.WorkspaceUvcsConnectionAlreadyExists, "UVCS connection '{0}' already exists.");
            englishTable.Add(Name.WorkspaceUvcsConnectionDoesntExist, "UVCS connection '{0}' does not exist.");
            // Three slots: the connection name, then the local and server ids. ("c", 4, 6) ends
            // "... (local id:4, server id:6)."
            englishTable.Add(Name.WorkspaceUvcsConnectionMetadataOutOfDate, "Cannot update UVCS connection metadata '{0}' because there are new changes in the server (local id:{1}, server id:{2}).");
            englishTable.Add(Name.WriteBlobError, "The data for revision {0} (segment {1}) cannot be written on rep {2}.");
            // A verbatim string over four lines, with leading spaces kept on each continuation
            // line. {0} is the file, unquoted, and {1} a bare changeset number after a literal
            // cs:.
            englishTable.Add(Name.WrongParentInCheckin, @"The file {0} is not in sync with the changeset you are working on (cs:{1}).
        Most likely you switched to a different branch but the file had local changes and therefore wasn't updated.
        Unity VCS can't checkin the file because it would incorrectly overwrite changes.
        You can undo the changes in the file, update it, and then try to checkin again.");
            englishTable.Add(Name.XmlFileCorrupt, "The file {0} contains errors and its configuration cannot be used. Please review its contents. Error: {1}");
            englishTable.Add(Name.MergeDstChangesNotAllowed, "Cannot merge from source changeset {0} to destination changeset {1} in the repository {2} because there are destination changes and they are not allowed.");
            englishTable.Add(Name.FindAttrNotExist, "The object type '{0}' is not valid on performed query.");
            // Four slots, with {1} repeated. The \" escapes put the query {2} in double quotes.
            // ("x", "date", "q", "date") renders the field name twice, once with its type as {3}.
            englishTable.Add(Name.FindAttrTypeWrong, "The value '{0}' is not valid for field '{1}' on query \"{2}\". The field '{1}' type is '{3}'.");
            // Same slots as the entry above, except that {3} is the list of allowed values as one
            // string, placed after a colon.
            englishTable.Add(Name.FindAttrTypeWrongValue, "The value '{0}' is not valid for field '{1}' on query \"{2}\". The field '{1}' must have one of the following values : {3}");
            englishTable.Add(Name.Incorrectspec, "Incorrect object specification {0}");
            englishTable.Add(Name.NotValidCmPath, "The specified path: {0} is not a valid server path.");
            englishTable.Add(Name.FindOrderbyNotValid, "The object type {0} cannot order by {1}.");
            englishTable.Add(Name.FindTypeNotExists, "The object type {0} doesn't exist");
            englishTable.Add(Name.FindListGuidConditionIsNotAlone, "The condition of the list of guids is not compatible with any other condition. Only if this condition is alone, it will be allowed.");
            englishTable.Add(Name.FindParserError, "Query error: {0}");
            englishTable.Add(Name.FindParserNullError, "An error was found on the query");
            englishTable.Add(Name.ErrorPackageFromNodataRepo, "Can't create a replication package from a repository with data replicated using the --nodata flag. Please hydrate the source repository first.");
            englishTable.Add(Name.ParentCommentOutDate, "The comment you are trying to reply does not exist anymore. Please refresh your review comments.");
            // Lowercase one-word names with no slots. Placed into the {0} of ErrorOperation,
            // "merge" gives "The merge operation finished with errors.", and the none entry gives
            // "unspecified" in the same place.
            englishTable.Add(Name.NoneOperationName, "unspecified");
            englishTable.Add(Name.AddOperationName, "add");
            englishTable.Add(Name.CheckinOperationName, "checkin");
            englishTable.Add(Name.CheckoutOperationName, "checkout");
            englishTable.Add(Name.CopyOperationName, "copy");
            englishTable.Add(Name.MergeOperationName, "merge");
            englishTable.Add(Name.MoveOperationName, "move");
            englishTable.Add(Name.RebaseOperationName, "rebase");
            englishTable.Add(Name.RevertOperationName, "revert");
            englishTable.Add(Name.StatusOperationName, "status");
            englishTable.Add(Name.TestOperationName, "test");
            englishTable.Add(Name.UndeleteOperationName, "undelete");
            englishTable.Add(Name.UndoOperationName, "undo");
            englishTable.Add(Name.UpdateOperationName, "update");
            englishTable.Add(Name.UpgradeOperationName, "upgrade");
            // {0} is the branch, quoted. The next entry adds {1} for the head it could not find,
            // unquoted.
            englishTable.Add(Name.BranchWithNoHead, "The branch '{0}' is not valid because it does not have a Head. Please switch to a different branch.");
            englishTable.Add(Name.BranchHeadNotFound, "Branch '{0}' has an invalid Head {1}. Most likely it was deleted. Please update your workspace.");
            englishTable.Add(Name.BackupInProgress, "The backup of the {0} database is in progress. Only read operations are allowed on it.");
            englishTable.Add(Name.OrganizationReadonlyEnabled, "The organization '{0}' is in read-only mode. Only read operations are allowed on any of its repositories or configuration.");
            // {0} is the organization in quotes and {1} sits just before the final period. An
            // address passed as {1} therefore ends with that period attached.
            englishTable.Add(Name.OrganizationReadonlyEnabledUgoLimitExceeded, "The organization '{0}' has exceeded its maximum free available storage and is now in read-only mode. Only read operations are allowed on any of its repositories or configuration. Please contact an administrator of your organization to upgrade your subscription and continue working with Unity Version Control. More info here: {1}.");
            englishTable.Add(Name.ServerReadonlyEnabled, "The server is in read-only mode. Only read operations are allowed on any of its repositories or configuration.");
            englishTable.Add(Name.OrganizationMigratedError, "The organization '{0}' was migrated to a new server.");
            englishTable.Add(Name.InvalidServerCertificateError, "The server certificate is not valid.");
            englishTable.Add(Name.DeleteChangesetNotAllowedOnGitSyncRep, "Deleting a changeset is not allowed on a repository that is on sync with Git.");
            englishTable.Add(Name.MoveChangesetNotAllowedOnGitSyncRep, "Moving a changeset is not allowed on a repository that is on sync with Git.");
            englishTable.Add(Name.DeleteBranchAndChangesetsNotSupported, "The server {0} doesn't support deleting a branch and its changesets at once. Please upgrade the server or delete the changesets one by one before deleting the branch.");
            englishTable.Add(Name.CloudProviderTokenRequired, "This server allows only token authentication");
            // {0} is the organization and {1} the authentication kind, both quoted. ("acme",
            // "token") reads "The organization 'acme' does not allow to login with 'token'
            // authentication".
            englishTable.Add(Name.CloudProviderProviderRequired, "The organization '{0}' does not allow to login with '{1}' authentication");
            englishTable.Add(Name.CloudProviderMissingProvider, "Could not find a provider to renew '{0}' authentication for organization '{1}'");
            englishTable.Add(Name.CloudProviderInvalidTokenVersionDetected, "Detected an invalid token version to try to connect to organization '{0}'");
            englishTable.Add(Name.FetchAllDeletedRevisionsError, "Can't fetch the repository because some changeset was deleted while the fetch was in progress. Please try again.");
            englishTable.Add(Name.FetchBrDeletedRevisionsError, "Can't fetch the branch '{0}' because some of its changesets was deleted while the fetch was in progress. Please try again.");
            englishTable.Add(Name.MoveChangesetZeroNotAllowed, "Cannot move changeset zero.");
            // The version-string and version-id messages differ only in the word "ID". Each takes
            // its single value in quotes.
            englishTable.Add(Name.UnknownReplicationPackageVersionString, "Unknown replication package version '{0}'");
            englishTable.Add(Name.UnknownReplicationPackageVersionNumber, "Unknown replication package version ID '{0}'");
            // The last Add. Any new key also needs its own unique Add somewhere before the return,
            // or lookups for it find nothing in this table.
            englishTable.Add(Name.CannotUpdateReviewStatus, "Only the reviewers can change the review status.");
            // The caller receives a new dictionary on each call. Changes a caller makes to it
            // affect only that caller's copy, never later calls.
            return englishTable;
        }
    }
}
