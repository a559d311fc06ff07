/*
 * Kinds of revision: directory, text file, binary file, symlink and xlink.
 */
namespace WebAdmin.WebApi.Models
{
    public enum RevisionType
    {
        Directory,
        TextFile,
        BinaryFile,
        SymLink,
        Xlink
    }
}
