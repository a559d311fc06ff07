/*
 * A changeset spec by number, where csNumber starts at -1 until it is set.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ChangesetSpec : RepObjectSpec
    {
        public long csNumber = -1;
    }
}
