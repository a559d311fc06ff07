/*
 * Repository row filters on state alone. One compares the row's State byte with a single state.
 * The other looks it up in a set of state bytes built from the enum values, so an empty params
 * list matches no row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    public class FindByRepositoryState : IFindCondition<RepositoryRow>
    {
        public FindByRepositoryState(RepositoryState state)
        {
            mState = (byte)state;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            return current.State == mState;
        }

        private readonly byte mState;
    }

    public class FindByRepositoryStates : IFindCondition<RepositoryRow>
    {
        public FindByRepositoryStates(params RepositoryState[] states):
            this(states.Select(t => (byte)t).ToHashSet())
        {
        }
        public FindByRepositoryStates(HashSet<byte> states)
        {
            mStates = states;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            return mStates.Contains(current.State);
        }

        private readonly HashSet<byte> mStates;
    }
}
