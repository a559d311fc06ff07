/*
 * Pairs a path with the exception raised for it; both are fixed at construction.
 */
using System;

namespace Codice.CM.Common
{
    public class ItemError
    {
        public readonly string Path;
        public readonly Exception Error;

        public ItemError(string path, Exception error)
        {
            Path = path;
            Error = error;
        }
    }
}
