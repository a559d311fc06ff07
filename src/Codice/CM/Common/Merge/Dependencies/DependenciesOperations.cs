/*
 * Holds a queue of differences and a list of differences set aside as delayed.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Merge.Dependencies
{
    public class DependenciesOperations
    {
        public Queue<Difference> Operations = new Queue<Difference>();
        public List<Difference> DelayedOperations = new List<Difference>();
    }
}
