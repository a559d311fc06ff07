/*
 * Converts package header strings to version numbers and back. The legacy header maps to 0, and
 * newer headers are a fixed prefix followed by a decimal number. AssertValidVersion rejects any
 * number above MAX_SUPPORTED_VERSION.
 */
using System;

namespace Codice.CM.Common.Serialization.Replication
{
    public static class PackageConst
    {
        public static int MAX_SUPPORTED_VERSION = 1;

        const int PACKAGE_VERSION_NUMBER_LEGACY = 0;

        const string PLASTIC_PACKAGE_VERSION_LEGACY = "PLASTICSCM-5.4.8-package";
        const string PLASTIC_PACKAGE_VERSION_PREFIX = "PLASTICSCM-package_v";

        /// <summary>
        /// Unknown or malformed strings already throw inside GetVersionNumber, so the throw below
        /// is reached only by a well-formed header with a number that is too high, such as a prefix
        /// followed by "2".
        /// </summary>
        public static void AssertValidVersion(string versionString)
        {
            int version = GetVersionNumber(versionString);
            if (version <= MAX_SUPPORTED_VERSION)
                return; // current and older versions are readeable

            throw new CmException("ERROR_CANT_IMPORT_INVALID_PACKAGE",
                "0, 1", versionString);
        }

        public static int GetVersionNumber(string versionString)
        {
            if (versionString == PLASTIC_PACKAGE_VERSION_LEGACY)
                return PACKAGE_VERSION_NUMBER_LEGACY;

            if (!versionString.StartsWith(PLASTIC_PACKAGE_VERSION_PREFIX))
                throw new CmException("UNKNOWN_REPLICATION_PACKAGE_VERSION_STRING",
                    versionString);

            // Only the text after the prefix is parsed; a tail of "12" gives 12, while an empty or
            // non-numeric tail throws.
            ReadOnlySpan<char> versionPrefixSpan =
                System.MemoryExtensions.AsSpan(versionString).Slice(PLASTIC_PACKAGE_VERSION_PREFIX.Length);

            if (!int.TryParse(versionPrefixSpan, out int number))
                throw new CmException("UNKNOWN_REPLICATION_PACKAGE_VERSION_STRING",
                    versionString);

            return number;
        }

        /// <summary>
        /// The inverse of GetVersionNumber: 0 gives the legacy string, and any other number is
        /// appended to the prefix, so 1 becomes the prefix followed by "1".
        /// </summary>
        public static string GetVersionString(int versionNumber)
        {
            if (versionNumber == PACKAGE_VERSION_NUMBER_LEGACY)
                return PLASTIC_PACKAGE_VERSION_LEGACY;

            return PLASTIC_PACKAGE_VERSION_PREFIX + versionNumber;
        }

        /// <summary>
        /// Returns the literal 1 and does not read MAX_SUPPORTED_VERSION.
        /// </summary>
        public static int GetMaxSupportedVersion()
        {
            return 1;
        }
    }
}
