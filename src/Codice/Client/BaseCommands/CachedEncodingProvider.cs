/*
 * Remembers the encoding detected for each path: the first call for a path asks
 * EncodingManager.GetEncoding and stores the answer, and later calls return the stored value.
 * Nothing is ever removed from the dictionary.
 */
using System.Collections.Generic;
using System.Text;

using Codice.Client.Common;
using Codice.CM.Client.Differences;

namespace Codice.Client.BaseCommands
{
    internal class CachedEncodingProvider : FileSimilarityCalculator.IEncodingProvider
    {
        public Encoding GetEncoding(string path)
        {
            if (!mCachedEncodingTypes.TryGetValue(path, out Encoding encoding))
            {
                encoding = EncodingManager.GetEncoding(path);
                mCachedEncodingTypes.Add(path, encoding);
            }

            return encoding;
        }

        Dictionary<string, Encoding> mCachedEncodingTypes =
            new Dictionary<string, Encoding>();
    }
}
