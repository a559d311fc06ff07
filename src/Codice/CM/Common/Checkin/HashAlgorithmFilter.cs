using System.IO;

using Codice.Utils;

namespace Codice.CM.Common.Checkin
{
    /// <summary>
    /// The hash algorithm for each file of a checkin: the repository's one, except for the files
    /// that .gitattributes stores in Git LFS, whose LFS object id is a SHA-256.
    /// </summary>
    public class HashAlgorithmFilter
    {
        public HashAlgorithmFilter(
            HashAlgorithmType algorithmType,
            GitAttributesLfsMatcher lfsMatcher)
        {
            mAlgorithmType = algorithmType;
            mLfsMatcher = lfsMatcher;
        }

        public static HashAlgorithmFilter BuildNoOverride(HashAlgorithmType algorithmType)
        {
            return new HashAlgorithmFilter(algorithmType, null);
        }

        public HashAlgorithmType GetHashAlgorithmType(string path)
        {
            if (mLfsMatcher == null || string.IsNullOrEmpty(path))
                return mAlgorithmType;

            string name = Path.GetFileName(path);

            if (mLfsMatcher.IsLfsFile(path, name, Path.GetExtension(name)))
                return HashAlgorithmType.Sha256;

            return mAlgorithmType;
        }

        readonly HashAlgorithmType mAlgorithmType;
        readonly GitAttributesLfsMatcher mLfsMatcher;
    }
}
