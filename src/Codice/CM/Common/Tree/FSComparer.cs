/*
 * Process-wide name comparison: Get returns a single instance created lazily, and Init installs an
 * INameComparer that every caller of Get then shares.
 */
namespace Codice.CM.Common.Tree
{
    public class FSComparer
    {
        public void Init(INameComparer nameComparer)
        {
            mNameComparer = nameComparer;
        }

        public static FSComparer Get()
        {
            if (mInstance == null)
                mInstance = new FSComparer();
            return mInstance;
        }

        public bool IsSameName(string nameA, string nameB)
        {
            // Before Init is called, names match only by ordinal, case-sensitive equality.
            if (mNameComparer == null)
                return nameA == nameB;

            return mNameComparer.IsSameName(nameA, nameB); 
        }

        private static FSComparer mInstance = null;
        INameComparer mNameComparer;
    }
}
