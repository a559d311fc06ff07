/*
 * Holds two readonly string lists, NewFeatures and Bugs, each created empty with the instance.
 */
using System.Collections.Generic;

namespace HalBot.ReleaseNotes
{
    class ReleaseNotes
    {
        public readonly List<string> NewFeatures = new List<string>();
        public readonly List<string> Bugs = new List<string>();
    }
}
