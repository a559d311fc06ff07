/*
 * Creates a new FileLocalInfo with the same timestamp, size and hash, and returns null for null
 * input.
 */
namespace Codice.Client.Commands
{
    public static class FileLocalInfoCloner
    {
        public static FileLocalInfo Clone(FileLocalInfo localInfo)
        {
            if (localInfo == null)
                return null;

            return new FileLocalInfo(
                localInfo.UtcTimestamp,
                localInfo.Size, localInfo.Hash);
        }
    }
}
