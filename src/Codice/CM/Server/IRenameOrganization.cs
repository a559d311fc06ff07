/*
 * Declares renaming an organization, given its current name and the new one.
 */
namespace Codice.CM.Server
{
    public interface IRenameOrganization
    {
        void Rename(string organizationName, string newName);
    }
}
