/*
 * Maps between the two storage-type enums in both directions: enData pairs with DataInDB, and
 * enExternal pairs with ArchivedData.
 */
using System;

using Codice.CM.Common;

// RevisionDataType -> EnumDataType and vice-versa
namespace Codice.CM.Data
{
    public static class RevisionDataTypeConverter
    {
        public static RevisionDataType GetDefaultRevisionDataType(EnumDataType type)
        {
            switch (type)
            {
                case EnumDataType.enData: return RevisionDataType.DataInDB;
                case EnumDataType.enExternal: return RevisionDataType.ArchivedData;
            }

            // Any other value, in either method, throws NotSupportedException naming that value.
            throw new NotSupportedException("Not supported data type " + type.ToString());
        }

        public static EnumDataType GetEnumDataType(RevisionDataType dataType)
        {
            switch (dataType)
            {
                case RevisionDataType.DataInDB: return EnumDataType.enData;
                case RevisionDataType.ArchivedData: return EnumDataType.enExternal;
            }

            throw new NotSupportedException("Not supported data type " + dataType.ToString());
        }
    }
}
