/*
 * Reads and edits a plain-text groups file in which each non-blank line is a group name followed
 * by colon-separated members, with users as bare names and subgroups prefixed by '@', for example
 * "dev:alice:@qa:". ReadUpGroups parses the whole file into UpGroup records and collects duplicate
 * lines and subgroup cycles as error text instead of throwing. The top-level methods find, create,
 * rename and delete groups and change their members. Each of them rereads the file from the start,
 * locates the target line through FindGroup, and writes back through FileOperations, so no state
 * is kept between calls. ParseLine only reads line text, while Edit builds new line text and
 * appends new groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.UpProvider
{
    // This static class give us an api for manage Groups conections
    public static class GroupConf
    {
        // This class is only file access. No bisiness here.
        public static class ReadUpGroups
        {
            /// <summary>
            /// Overload that discards the error text, so the caller gets the parsed groups even
            /// when the file has duplicate or cyclic groups; those problems still reach the error
            /// log.
            /// </summary>
            public static List<UpGroup> Read(string groupsFile)
            {
                string dummy;
                return Read(groupsFile, out dummy);
            }
            // Load all the file,validate content ,set up recursion validation etc
            public static List<UpGroup> Read(string groupsFile, out string error)
            {
                // Parses the file in a single pass into GroupForRecursion nodes, checks that node
                // graph for cycles, and then converts it to UpGroup records. Problems are appended
                // to error and are not thrown, so an inconsistent file still yields a list.
                // Environment.TickCount is used only for the timing log, in milliseconds.
                error = string.Empty;
                int tcLoad = Environment.TickCount;

                // Holds one node per distinct group name, whether the name came from its own line
                // or only from an '@' reference elsewhere; lookups are linear and case-sensitive.
                List<GroupForRecursion> groupList = new List<GroupForRecursion>();

                using (StreamReader streamReader = FileOperations.BuildStreamReader(groupsFile))
                {
                    string groupLine;

                    while ((groupLine = streamReader.ReadLine()) != null)
                    {
                        // Blank lines are skipped here; DoCreateGroup's newline handling never
                        // adds them, but hand edits may.
                        if (string.IsNullOrEmpty(groupLine))
                            continue;   // Next group

                        string groupName = GroupConf.ParseLine.GetGroupNameFromGroupLine(groupLine);

                        GroupForRecursion group = groupList.Find(g => g.Name == groupName);

                        // A node can already exist because an earlier line referenced it as
                        // '@name'. That placeholder has null Users and Groups, so this line fills
                        // it in. A node that already has members means a second line for the same
                        // name, which is reported and skipped.
                        if (group != null)
                        {
                            // Group have been added as subgroup for other group...
                            if (group.Users != null || group.Groups != null)
                            {
                                error += "Duplicated group line " + groupLine + Environment.NewLine;

                                continue;
                            }
                        }
                        else
                        {
                            group = new GroupForRecursion(groupName);
                            groupList.Add(group);
                        }

                        // Get members of then group..
                        string[] members = GroupConf.ParseLine.GetMembersFromGroupLine(groupLine);

                        // Example: "dev:alice:@qa:" yields the members "alice" and "@qa"; alice is
                        // stored as a user, and "@qa" is stripped to "qa" and linked as a subgroup
                        // node.
                        foreach (string member in members)
                        {
                            if (!GroupConf.ParseLine.IsGroup(member))
                            {
                                group.AddUser(member);
                                continue;
                            }

                            string subGroupName = GroupConf.ParseLine.GetCleanMember(member, true);

                            // A direct self-reference is reported here and never linked, so
                            // CheckRecursion only has to find cycles through at least one other
                            // group.
                            if (subGroupName == group.Name)
                            {
                                error += "Group can't contain itself " + subGroupName + " " + groupLine;
                                continue;
                            }

                            // Reusing the existing node keeps one shared object per name, so
                            // members that a later line adds to that group are seen through every
                            // group that links to it.
                            GroupForRecursion subGroup = groupList.Find(g => g.Name == subGroupName);

                            if (subGroup != null)
                            {
                                // The group already exist
                                group.AddGroup(subGroup);
                                continue;
                            }

                            // Group dont exist..create it..
                            subGroup = new GroupForRecursion(subGroupName);
                            // The subgroup is registered before its own line is read, so a forward
                            // reference resolves to this same node. If no line for it ever
                            // appears, it is still returned as a group with null users and
                            // subgroups.
                            groupList.Add(subGroup);
                            group.AddGroup(subGroup);
                        }
                    }
                }

                int tcReaded = Environment.TickCount - tcLoad;

                // tcLoad is reset so that the second logged figure covers only the cycle check and
                // not the parsing.
                tcLoad = Environment.TickCount;

                // Now check that all lines are ok..or something is wrong! 
                error += CheckRecursion(groupList);


                mLog.InfoFormat("ReadGroups. [{0}] loaded in {1} ms. Recursion checked in {2} ms", 
                    groupsFile, tcReaded, Environment.TickCount - tcLoad);

                if (!string.IsNullOrEmpty(error))
                {
                    mLog.ErrorFormat("{0} is inconsistent. {1}", groupsFile, error);
                }

                // Users is passed on as the same list the node built. Groups becomes the subgroup
                // names without '@'. Either one stays null when the group has no members of that
                // kind.
                var result = new List<UpGroup>(groupList.Count);

                foreach (GroupForRecursion group in groupList)
                {
                    result.Add(new UpGroup(group.Name, group.Users,
                        group.Groups == null ? null : group.Groups.Select(g => g.Name).ToList()));
                }

                return result;
            }

            // Check all recursion...Controls some posibilites like:(Agrupedos or deeper level recursions)
            // L1= L2, L3       L2=L2     L3=L1  ,etc
            private static string CheckRecursion(List<GroupForRecursion> groups)
            {
                // Runs a depth-first walk from every group in turn. A cycle is therefore reported
                // once for each group on it, and again from any group that leads into it: starting
                // at X with X = @L1, L1 = @L2 and L2 = @L1, the report reads "X => L1 => L2 =>
                // L1".
                StringBuilder errorBuilder = new StringBuilder();


                foreach (GroupForRecursion group in groups)
                {
                    List<string> parents = new List<string>();

                    parents.Add(group.Name);

                    // The parent path starts with only the group itself; ContainsGroupRecursively
                    // extends it by one name per level.
                    string result = ContainsGroupRecursively(group.Groups, parents);

                    if (!string.IsNullOrEmpty(result))
                        errorBuilder.AppendLine(result);
                }

                return errorBuilder.ToString();
            }

            // Find subgroup recursively>Find every group to check if its the same that we are looking for..
            private static string ContainsGroupRecursively(List<GroupForRecursion> groups, List<string> parents)
            {
                // A group with no subgroups ends this branch with null, which callers treat like
                // an empty string.
                if (groups == null || groups.Count == 0)
                    return null;

                string route = GetParentRoute(parents);

                // Search in parents..
                foreach (string parent in parents)
                {
                    // Example: with L1 = @L2 and L2 = @L1, the walk from L1 reaches L2's subgroups
                    // with parents [L1, L2], finds L1, and returns "Group L1 contains itself
                    // recursively: L1 => L2 => L1". Returning here, before descending, is what
                    // keeps a cycle from recursing forever.
                    if (groups.Find(g => g.Name == parent) != null)
                        return String.Format("Group {0} contains itself recursively: {1}", parent, route + " => " + parent);
                }

                StringBuilder errorBuilder = new StringBuilder();

                foreach (GroupForRecursion group in groups)
                {
                    // Each branch gets its own copy of the path, so siblings never see each
                    // other's names. A group reached by two routes without a cycle, as in a
                    // diamond, is therefore not reported.
                    List<string> newParents = new List<string>(parents);

                    newParents.Add(group.Name);

                    string result = ContainsGroupRecursively(group.Groups, newParents);

                    if (!string.IsNullOrEmpty(result))
                        errorBuilder.AppendLine(result);
                }

                // Errors from all branches are joined, one per line, so one walk can report
                // several cycles.
                return errorBuilder.ToString();
            }

            // Make a string with the parent route..
            private static string GetParentRoute(List<string> parents)
            {
                // Joins the names with " => ", so [L1, L2] becomes "L1 => L2".
                StringBuilder route = new StringBuilder();

                foreach (string parent in parents)
                {
                    if (route.Length == 0)
                        route.Append(parent);
                    else
                        route.Append(" => " + parent);
                }

                return route.ToString();
            }

            /// <summary>
            /// Mutable graph node used only while reading. Users and Groups stay null until the
            /// first member of that kind is added, and Read relies on that null state to tell a
            /// forward-referenced placeholder from a group whose line already added members.
            /// </summary>
            class GroupForRecursion
            {
                public readonly string Name;
                public List<string> Users;
                /// <summary>
                /// Holds node references rather than names, so the cycle check can walk the graph
                /// without looking names up.
                /// </summary>
                public List<GroupForRecursion> Groups;

                internal GroupForRecursion(string name)
                {
                    Name = name;
                }

                internal void AddUser(string user)
                {
                    if (Users == null)
                        Users = new List<string>();

                    Users.Add(user);
                }

                internal void AddGroup(GroupForRecursion group)
                {
                    if (Groups == null)
                        Groups = new List<GroupForRecursion>();

                    Groups.Add(group);
                }
            }
        }

        // Contains the group info.
        public class UpGroup
        {
            /// <summary>
            /// Read-only record returned by ReadUpGroups.Read. Users or Groups may be null when the
            /// group has no members of that kind, and Groups holds names without the '@' prefix.
            /// </summary>
            public readonly string Name;
            public readonly List<string> Users;
            public readonly List<string> Groups;

            internal UpGroup(string name, List<string> users, List<string> groups)
            {
                Name = name;
                Users = users;
                Groups = groups;
            }
        }

        //
        // ---- api functions ---- 
        //

        internal static List<string> GetGroups(string pattern, string groupsFile)
        {
            // Lists group names in file order and keeps only those containing pattern as a
            // case-sensitive substring; a null or empty pattern keeps all of them. Duplicate lines
            // give duplicate names.
            List<string> groupNames = new List<string>();

            int t = Environment.TickCount;
            using (StreamReader streamReader = FileOperations.BuildStreamReader(groupsFile))
            {
                string groupLine;
                while ((groupLine = streamReader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(groupLine))
                        continue;

                    string groupName = GroupConf.ParseLine.GetGroupNameFromGroupLine(groupLine);

                    if (string.IsNullOrEmpty(groupName))
                        continue;

                    if (!string.IsNullOrEmpty(pattern))
                    {
                        if (groupName.IndexOf(pattern) == -1)
                            continue;
                    }

                    groupNames.Add(groupName);
                }
            }

            // Load ended
            mLog.InfoFormat("GetGroups. [{0}] loaded in {1} ms",
                groupsFile, Environment.TickCount - t);

            return groupNames;
        }

        internal static void CreateGroup(Group group, string groupsFile)
        {
            // FindGroup compares names ignoring case, so "DEV" is refused when "dev" exists.
            if (GroupConf.FindGroup(group.GroupName, groupsFile) != null)
            {
                throw new CmException("UP_GROUP_ALREADY_EXISTS", group.GroupName);
            }

            // New groups must start empty, so the written line is always a bare "name:"; members
            // are added later, one at a time, through AddUserToGroup and AddGroupToGroup.
            if (group.Members.Count > 0)
            {
                throw new CmException("UP_CANT_CREATE_NEW_GROUP_WITH_MEMBERS");
            }

            Edit.DoCreateGroup(group, groupsFile);
        }

        internal static void DeleteGroup(string groupName, string groupsFile)
        {
            string groupLine = FindGroup(groupName, groupsFile);

            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", groupName);
            }

            // The line is removed by the exact text FindGroup returned.
            FileOperations.DeleteLineFromFile(groupLine, groupsFile);

            //
            //When we delete any group, we should be delete this group whihc is referenced in all group members..
            //

            string groupNameInLine = ParseLine.GetGroupNameFromGroupLine(groupLine);

            // Subgroup references are removed using the name as spelled in the file, because
            // FindGroup matched groupName ignoring case. Deleting qa turns "dev:alice:@qa:" into
            // "dev:alice:"; the trailing colon keeps "@qa:" from matching "@qaold:".
            FileOperations.ReplaceInfoInFile("@" + groupNameInLine + ":", 
                string.Empty, groupsFile);
        }

        public static void RenameGroup(string oldName, string newName, string groupsFile)
        {
            // The new name is checked first, so renaming onto an existing group fails before the
            // old name is looked up.
            if (GroupConf.FindGroup(newName, groupsFile) != null)
            {
                throw new CmException("UP_GROUP_ALREADY_EXISTS", newName);
            }

            string groupLine = GroupConf.FindGroup(oldName, groupsFile);
            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", oldName);
            }

            // Rename the group
            string newGroupLine = newName + groupLine.Substring(
                GroupConf.ParseLine.GetGroupNameFromGroupLine(groupLine).Length);
            // Only the name part is swapped and the member tail is kept: renaming dev to eng turns
            // "dev:alice:@qa:" into "eng:alice:@qa:".
            FileOperations.ReplaceLineInFile(groupLine, newGroupLine, groupsFile);

            // Find in all file @oldName and replace to @newName
            string oldSubGroupName = "@" + oldName + ":";

            string newSubGroupName = "@" + newName + ":";

            // References in other lines are rewritten by the text "@oldName:" as passed in; the
            // colon keeps "@dev:" from matching "@devops:".
            FileOperations.ReplaceInfoInFile(oldSubGroupName, newSubGroupName, groupsFile);
        }

        internal static void AddUserToGroup(string userName, string groupName, string groupsFile)
        {
            string groupLine = GroupConf.FindGroup(groupName, groupsFile);
            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", groupName);
            }

            // Membership is compared ignoring case, so adding BOB to a group that lists bob fails.
            if (GroupConf.ParseLine.GroupContainsUser(groupLine, userName))
            {
                throw new CmException("UP_GROUP_ALREADY_CONTAINS_USER", groupName, userName);
            }

            // Appending relies on the line ending in ':', as lines written by this class do:
            // "dev:alice:" plus bob gives "dev:alice:bob:". The user is not checked against the
            // users file.
            string newGroupLine = groupLine + userName + ":";
            FileOperations.ReplaceLineInFile(groupLine, newGroupLine, groupsFile);
        }

        public static void DeleteUserFromGroup(string userName, string groupName, string groupsFile)
        {
            string groupLine = GroupConf.FindGroup(groupName, groupsFile);
            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", groupName);
            }

            if (!GroupConf.ParseLine.GroupContainsUser(groupLine, userName))
            {
                throw new CmException("UP_GROUP_DOESNT_CONTAINS_USER", groupName, userName);
            }

            // Create the new group line without the user.
            string newGroupLine = GroupConf.Edit.DeleteUserFromGroupLine(userName, groupLine);

            // DeleteUserFromGroupLine rebuilds the whole line, so the written line is normalised
            // to the name, then one colon after each remaining member.
            FileOperations.ReplaceLineInFile(groupLine, newGroupLine, groupsFile);
        }

        internal static void AddGroupToGroup(string groupName, string groupToAdd, string groupsFile)
        {
            string groupLine = GroupConf.FindGroup(groupName, groupsFile);
            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", groupName);
            }

            // Both groups must exist before a link is written, so a reference never points at a
            // missing group when it is added.
            if (GroupConf.FindGroup(groupToAdd, groupsFile) == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", groupToAdd);
            }

            if (GroupConf.ParseLine.GroupContainsGroup(groupLine, groupToAdd))
            {
                throw new CmException("UP_GROUP_ALREADY_CONTAINS_GROUP", groupName, groupToAdd);
            }

            // Only direct self-addition is refused here; longer chains such as A in B in A are
            // caught later by the cycle check in ReadUpGroups.Read.
            if (groupName.Equals(groupToAdd))
                throw new CmException("UP_CANT_ADD_GROUP_TO_ITSELF");

            // Example: adding qa to "dev:alice:" gives "dev:alice:@qa:".
            string newGroupLine = groupLine + GroupConf.GROUP_PREFFIX + groupToAdd + ":";

            FileOperations.ReplaceLineInFile(groupLine, newGroupLine, groupsFile);
        }

        public static void DeleteGroupFromGroup(string groupName, string groupToDelete, string groupsFile)
        {
            string groupLine = GroupConf.FindGroup(groupName, groupsFile);
            if (groupLine == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", groupName);
            }

            if (GroupConf.FindGroup(groupToDelete, groupsFile) == null)
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", groupToDelete);
            }

            // GroupContainsGroup ignores case when it decides the subgroup is present.
            if (!GroupConf.ParseLine.GroupContainsGroup(groupLine, groupToDelete))
            {
                throw new CmException("UP_GROUP_DOESNT_CONTAINS_GROUP", groupName, groupToDelete);
            }

            // Create the new group line, without this group...
            string newGroupLine = groupLine.Replace(GroupConf.GROUP_PREFFIX + groupToDelete + ":", string.Empty);

            // The new line came from a plain, case-sensitive Replace of "@name:", which removes
            // every such occurrence in the line.
            FileOperations.ReplaceLineInFile(groupLine, newGroupLine, groupsFile);
        }

        public static string FindGroup(string groupName, string groupsFile)
        {
            // Returns the first line whose group name equals groupName ignoring case, or null. The
            // finally block logs the scan time on every exit, including a thrown exception.
            int t = Environment.TickCount;
            try
            {
                using (StreamReader streamReader = FileOperations.BuildStreamReader(groupsFile))
                {
                    string grpLine;
                    while ((grpLine = streamReader.ReadLine()) != null)
                    {
                        if (string.IsNullOrEmpty(grpLine))
                            continue;

                        if (string.Compare(GroupConf.ParseLine.GetGroupNameFromGroupLine(grpLine), groupName, true) != 0)
                            continue;

                        return grpLine;
                    }
                }

                return null;
            }
            finally
            {
                mLog.InfoFormat("FindGroup. [{0}] loaded in {1} ms",
                    groupsFile, Environment.TickCount - t);
            }
        }

        internal static string[] GetMemberGroupsUnchecked(string name, bool bIsGroup, string groupsFile)
        {
            // Collects the names of groups that list name directly, as a subgroup when bIsGroup is
            // true and as a user otherwise. Groups reached only through nested subgroups are not
            // included, and name itself is not looked up.
            int t = Environment.TickCount;

            List<string> memberGroups = new List<string>();

            using (StreamReader streamReader = FileOperations.BuildStreamReader(groupsFile))
            {
                string groupLine;
                while ((groupLine = streamReader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(groupLine))
                        continue;

                    if (!GroupConf.ParseLine.GroupContainsMember(groupLine, name, bIsGroup))
                        continue;

                    memberGroups.Add(GroupConf.ParseLine.GetGroupNameFromGroupLine(groupLine));
                }
            }

            // Load ended
            mLog.InfoFormat("GetMemberGroupsUnchecked. [{0}] loaded in {1} ms",
                groupsFile, Environment.TickCount - t);

            return memberGroups.ToArray();
        }

        public static List<SecurityMember> GetGroupMembers(string groupName, string usersFile, string groupsFile)
        {
            // Each member is resolved through GetSecurityMember, which rereads the users or groups
            // file for every member. Members no longer found there are left out instead of failing
            // the call.
            string groupLine = GroupConf.FindGroup(groupName, groupsFile);
            if (string.IsNullOrEmpty(groupLine))
            {
                throw new CmException("UP_GROUP_NOT_EXISTS", groupName);
            }

            List<SecurityMember> securityMembers = new List<SecurityMember>();

            string[] members = ParseLine.GetMembersFromGroupLine(groupLine);
            foreach (string member in members)
            {
                SecurityMember securityMember = GetSecurityMember(member, usersFile, groupsFile);
                // Ignore invalid groups / users
                if (securityMember != null)
                    securityMembers.Add(securityMember);
            }

            return securityMembers;
        }

        internal static void DeleteUserReferenceInGroups(string userToDelete, string groupsFile)
        {
            // Rebuilds every line without the user and rewrites the whole file; blank lines are
            // dropped in the rewrite.
            List<string> newGroupLines = new List<string>();

            using (StreamReader streamReader = FileOperations.BuildStreamReader(groupsFile))
            {
                string groupLine = string.Empty;
                string newGroupLine = string.Empty;

                while ((groupLine = streamReader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(groupLine))
                        continue;

                    newGroupLines.Add(GroupConf.Edit.DeleteUserFromGroupLine(userToDelete, groupLine));
                }
            }

            // The file is written only after the using block has closed the reader that held it
            // open.
            File.WriteAllLines(groupsFile, newGroupLines);
        }

        internal static void UpdateUserReferenceInGroups(string oldUserName, string newUserName, string groupsFile)
        {
            List<string> newGroupLines = new List<string>();

            using (StreamReader streamReader = FileOperations.BuildStreamReader(groupsFile))
            {
                string groupLine = string.Empty;
                string newGroupLine = string.Empty;


                while ((groupLine = streamReader.ReadLine()) != null)
                {
                    if (string.IsNullOrEmpty(groupLine))
                        continue;

                    // Only members equal to the old name, ignoring case, are replaced. Subgroup
                    // entries keep their '@' and so never match a user name.
                    newGroupLines.Add(GroupConf.ParseLine.ReplaceUserInGroupLine(oldUserName, newUserName, groupLine));
                }
            }

            File.WriteAllLines(groupsFile, newGroupLines);
        }

        //
        // ---- Private functions ---- 
        //

        private static SecurityMember GetSecurityMember(string groupMember, string usersFile, string groupsFile)
        {
            // Members come from a split that drops empty entries, so index 0 always exists. An '@'
            // member is checked in the groups file and any other member in the users file; null
            // marks one that no longer exists.
            if (groupMember[0] == GroupConf.GROUP_PREFFIX)
            {
                string groupName = groupMember.Substring(1);
                if (FindGroup(groupName, groupsFile) == null)
                {
                    return null;
                }

                return new SecurityMember(groupName, true);
            }

            if (ManageUser.FindUser(groupMember, usersFile) == null)
            {
                return null;
            }

            return new SecurityMember(groupMember, false);
        }

        //
        // This class deal with the modification of the lines
        // but doesn't know anythings about the file..
        //
        static class Edit
        {
            internal static string DeleteUserFromGroupLine(string userName, string groupLine)
            {
                // Example: removing alice from "dev:alice:@qa:" gives "dev:@qa:". The comparison
                // ignores case and includes any '@', so a subgroup named alice is kept.
                StringBuilder groupLineBuilder = new StringBuilder();

                groupLineBuilder.Append(ParseLine.GetGroupNameFromGroupLine(groupLine));
                groupLineBuilder.Append(":");

                foreach (string member in ParseLine.GetMembersFromGroupLine(groupLine))
                {
                    if (string.Compare(member, userName, true) == 0)
                        continue;

                    groupLineBuilder.Append(member);
                    groupLineBuilder.Append(":");
                }

                return groupLineBuilder.ToString();
            }

            internal static void DoCreateGroup(Group group, string groupsFile)
            {
                using (StreamWriter streamWriter = FileOperations.BuildStreamWriter(groupsFile, true))
                {
                    // Position !=0 -> anything wrote on filde
                    if (streamWriter.BaseStream.Position != 0)
                        streamWriter.Write(streamWriter.NewLine);

                    streamWriter.Write(group.GroupName + ":");
                }
            }
        }

        //
        // This class parse the lines from the group
        // We dont know anythings about the file..and 
        // doesn't modify anythings..are only lecture functions..
        //
        public static class ParseLine
        {
            public static string[] GetMembersFromGroupLine(string groupLine)
            {
                // The first token is the group name and the rest are members. A line with no
                // colon, or with nothing but colons, throws UP_CORRUPT_GROUP_INFO, while a bare
                // "dev:" yields an empty array.
                string[] members = groupLine.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (members.Length == 0 || groupLine.IndexOf(":") < 0)
                {
                    throw new CmException("UP_CORRUPT_GROUP_INFO", groupLine);
                }

                string[] aux = new string[members.Length - 1];
                Array.Copy(members, 1, aux, 0, members.Length - 1);

                return aux;
            }

            internal static bool IsGroup(string member)
            {
                // Expects a non-empty member, such as those produced by GetMembersFromGroupLine.
                return member[0] == GroupConf.GROUP_PREFFIX;
            }

            internal static string GetGroupNameFromGroupLine(string groupLine)
            {
                // A line without ':' is returned whole as the name. Any exception, such as one
                // from a null line, is reported as corrupt group info.
                try
                {
                    // Group have not any members..only the ":"
                    return groupLine.Contains(':') ? groupLine.Substring(0, groupLine.IndexOf(":")) : groupLine;
                }
                catch
                {
                    throw new CmException("UP_CORRUPT_GROUP_INFO", groupLine);
                }
            }

            internal static string ReplaceUserInGroupLine(string oldUserName, string newUserName, string groupLine)
            {
                // Builds the same normalised line shape as Edit.DeleteUserFromGroupLine: renaming
                // alice to ann in "dev:alice:@qa:" gives "dev:ann:@qa:".
                StringBuilder groupLineBuilder = new StringBuilder();

                groupLineBuilder.Append(GetGroupNameFromGroupLine(groupLine));
                groupLineBuilder.Append(":");

                foreach (string member in GetMembersFromGroupLine(groupLine))
                {
                    if (string.Compare(member, oldUserName, true) == 0)
                        groupLineBuilder.Append(newUserName);
                    else
                        groupLineBuilder.Append(member);

                    groupLineBuilder.Append(":");
                }

                return groupLineBuilder.ToString();
            }

            // Check if containce the group or the users
            internal static bool GroupContainsMember(string groupLine, string name, bool bIsgroup)
            {
                // Sends the check to the subgroup or the user test, so GetMemberGroupsUnchecked
                // can search for either kind.
                if (bIsgroup)
                    return GroupContainsGroup(groupLine, name);

                return GroupContainsUser(groupLine, name);
            }

            internal static bool GroupContainsUser(string groupLine, string userName)
            {
                foreach (string member in ParseLine.GetMembersFromGroupLine(groupLine))
                {
                    // Subgroup entries are skipped, so a user is never matched against '@'
                    // members.
                    if (member[0] == GroupConf.GROUP_PREFFIX)
                        continue;

                    // User names are compared ignoring case.
                    if (string.Compare(GetCleanMember(member, false), userName, true) == 0)
                        return true;
                }

                return false;
            }

            internal static bool GroupContainsGroup(string groupLine, string groupToSearch)
            {
                foreach (string member in ParseLine.GetMembersFromGroupLine(groupLine))
                {
                    if (member[0] != GroupConf.GROUP_PREFFIX)
                        continue;

                    // The '@' is stripped before comparing, and the comparison ignores case, so
                    // "@QA" matches qa.
                    if (string.Compare(GetCleanMember(member, true), groupToSearch, true) == 0)
                        return true;
                }

                return false;
            }

            // eliminate the posible / and make the name good..
            internal static string GetCleanMember(string member, bool bIsGroup)
            {
                // Strips the leading '@' from a group member; user members are returned unchanged.
                if (bIsGroup)
                    return member.Substring(1);

                return member;
            }
        }

        // Const and global variables for the GroupConf

        internal const char GROUP_PREFFIX = '@';

        // Logger.
        private static ILog mLog = LogManager.GetLogger(typeof(GroupConf));
    }
}
