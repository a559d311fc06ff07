/*
 * Keeps revision rows whose type equals the one fixed at construction. It makes one comparison per
 * row and reads no storage when the filter is built.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Revisions of the given type.
    /// </summary>
    internal class FindByRevisionType : IFindCondition<RevisionRow>
    {
        internal FindByRevisionType(short type)
        {
            mType = type;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return current.Type == mType;
        }

        readonly short mType;
    }
}
