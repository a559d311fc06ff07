/*
 * Immutable record of a workspace share: a name, a repository id and a user.
 */
namespace Codice.CM.Common.Workspaces
{
    public class WorkspaceShareInfo
    {
        public readonly string Name;
        public readonly RepId RepositoryId;
        public readonly SEID User;

        /// <summary>
        /// Takes repId first, ahead of name, unlike the order the fields are declared in.
        /// </summary>
        public WorkspaceShareInfo(
            RepId repId,
            string name,
            SEID user)
        {
            RepositoryId = repId;
            Name = name;
            User = user;
        }
    }
}
