namespace Codice.CM.Common
{
    /// <summary>
    /// Characters a name may not hold because object specs use them as separators: '@' splits
    /// object, repository and server, ':' ends the spec type and the server port, '/' splits the
    /// branch hierarchy, quotes delimit names in queries. Repository names keep '/', which
    /// separates a repository from its sub-repositories.
    /// </summary>
    public static class InvalidChars
    {
        public static readonly char[] ForObjectsNames =
            { '@', ':', '/', '\\', '"', '\'', '\n', '\r', '\t' };

        public static readonly char[] ForLabelNames = ForObjectsNames;

        public static readonly char[] ForRepositoryNames =
            { '@', ':', '#', '\\', '"', '\'', '\n', '\r', '\t' };
    }
}
