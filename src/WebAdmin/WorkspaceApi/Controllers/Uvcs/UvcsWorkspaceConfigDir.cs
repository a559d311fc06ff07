/*
 * Holds the name of the configuration directory inside a workspace.
 */
namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    public static class UvcsWorkspaceConfigDir
    {
        public const string Name = ".plastic";
    }
}
