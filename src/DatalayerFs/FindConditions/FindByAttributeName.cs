using System;
using System.Collections.Generic;
using Codice.CM.Common.Serialization;
using DatalayerFs.Serializers.Names;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// The attribute with the given name; the names are read from the attribute names file.
    /// </summary>
    internal class FindByAttributeName : IFindCondition<AttributeRow>
    {
        internal FindByAttributeName(string name, PlasticBinaryReader namesReader)
        {
            mName = name;
            mNamesReader = namesReader;
        }

        bool IFindCondition<AttributeRow>.Matches(ref AttributeRow current)
        {
            return NameReader.ReadName(current.NameOffset, mNamesReader) == mName;
        }

        readonly string mName;
        readonly PlasticBinaryReader mNamesReader;
    }
}
