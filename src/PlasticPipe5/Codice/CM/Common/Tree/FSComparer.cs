/*
 * Shared name comparer for the whole process: until Init supplies an INameComparer, two names
 * match only when they are exactly equal, by ordinal comparison.
 */
namespace PlasticPipe5.Codice.CM.Common.Tree
{
	public class FSComparer
	{	
		public void Init (INameComparer nameComparer)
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
			if (mNameComparer == null)
				return nameA == nameB;
			return mNameComparer.IsSameName(nameA, nameB);
		}

		private INameComparer mNameComparer = null;
		private static FSComparer mInstance = null;
	}
}
