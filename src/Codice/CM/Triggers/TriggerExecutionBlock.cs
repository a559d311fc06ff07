/*
 * Groups what one trigger run needs: the filter, repository and project identity, the raw input,
 * and caller-filled input lines and variable maps. The fields cannot be reassigned, but the list
 * and dictionaries are created empty here and stay mutable.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Triggers
{
    public sealed class TriggerExecutionBlock
    {
        public readonly string TriggerFilter;
        public readonly string RepositoryName;
        public readonly Guid RepositoryGuid;
        public readonly Guid ProjectGuid;
        public readonly object RawInput;
        public readonly List<string> Input = new List<string>();
        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        public readonly Dictionary<string, string> TriggerVariables = new Dictionary<string, string>();

        public TriggerExecutionBlock(string filter, Guid projectGuid, string repName, Guid repGuid, object rawInput = null)
        {
            TriggerFilter = filter;
            ProjectGuid = projectGuid;
            RepositoryName = repName;
            RepositoryGuid = repGuid;
            // RawInput defaults to null when the caller has no raw object to pass.
            RawInput = rawInput;
        }
    }
}
