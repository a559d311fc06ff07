/*
 * Immutable pair of a foreign reference name and a changeset id, created only inside this
 * assembly.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public class TranslatedForeignReference
    {
        public string Reference { get { return mReference; } }
        public long CsetId { get { return mCsetId; } }

        internal TranslatedForeignReference(string reference, long csetId)
        {
            mReference = reference;
            mCsetId = csetId;
        }

        private string mReference;
        private long mCsetId;
    }
}
