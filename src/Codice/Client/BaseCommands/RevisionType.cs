/*
 * Works out the revision type to record for a path. Directories and symbolic links keep their
 * given type. Files may be changed to binary or text by the checker, which matches on the full
 * path, file name and extension; with no checker, or no match, the given type is kept.
 */
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands
{
    internal static class RevisionType
    {
        internal static EnumRevisionType GetType(
            string path,
            EnumRevisionType revType,
            FileTypeChecker fileTypeChecker)
        {
            if (revType == EnumRevisionType.enDirectory ||
                revType == EnumRevisionType.enSymLink)
            {
                return revType;
            }

            if (fileTypeChecker == null)
                return revType;

            // For "src/a.txt", Path gives the name "a.txt" and the extension ".txt", with the
            // leading dot.
            switch (fileTypeChecker.GetMatchedType(
                path,
                Path.GetFileName(path),
                Path.GetExtension(path)))
            {
                case FileType.Binary:
                    return EnumRevisionType.enBinaryFile;
                case FileType.Text:
                    return EnumRevisionType.enTextFile;
                default:
                    return revType;
            }
        }
    }
}
