/*
 * Names one file extension to purge together with a UTC cut-off date, as an immutable value with
 * both fields set at construction.
 */
using System;

namespace Codice.CM.Common.Purge
{
    public struct PurgeFileTypeRequest
    {
        public readonly string Extension;
        public readonly DateTime BeforeDateUtc;

        public PurgeFileTypeRequest(
            string extension,
            DateTime beforeDateUtc)
        {
            Extension = extension;
            BeforeDateUtc = beforeDateUtc;
        }
    }
}
