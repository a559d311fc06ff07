/*
 * Maps a revision type to the response DataType: directory, symlink and text file get their own
 * values, and every other revision type falls back to BinaryFile.
 */
using Codice.CM.Common;

using WebAdmin.WorkspaceApi.Controllers.Models.Responses;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class GetDataType
    {
        internal static DataType FromEnumRevisionType(EnumRevisionType dataType)
        {
            if (dataType == EnumRevisionType.enDirectory)
                return DataType.Dir;

            if (dataType == EnumRevisionType.enSymLink)
                return DataType.Symlink;

            if (dataType == EnumRevisionType.enTextFile)
                return DataType.TextFile;

            return DataType.BinaryFile;
        }
    }
}
