/*
 * Changeset spec that identifies its changeset by the GUID in csGuid.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class GuidChangesetSpec : ChangesetSpec
    {
        public Guid csGuid;
    }
}
