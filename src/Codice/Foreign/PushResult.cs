/*
 * Holds the rejected references and whether every reference was rejected.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class PushResult
    {
        public Dictionary<string, string> RejectedReferences;
        public bool AllReferencesRejected;
    }
}
