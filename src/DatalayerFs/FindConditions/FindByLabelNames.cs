using System;
using System.Collections.Generic;
using Codice.CM.Common.Serialization;
using DatalayerFs.Serializers.Names;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Labels whose name is one of the given ones; the names are read from the label names file.
    /// </summary>
    internal class FindByLabelNames : IFindCondition<LabelRow>
    {
        internal FindByLabelNames(ICollection<string> names, PlasticBinaryReader namesReader)
        {
            mNames = new HashSet<string>(names);
            mNamesReader = namesReader;
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mNames.Contains(NameReader.ReadName(current.NameOffset, mNamesReader));
        }

        readonly HashSet<string> mNames;
        readonly PlasticBinaryReader mNamesReader;
    }
}
