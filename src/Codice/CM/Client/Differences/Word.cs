/*
 * Holds a word's text with its start and end positions. Equality ignores the positions and
 * compares only the cached hash codes of the two words' text.
 */
namespace Codice.CM.Client.Differences
{
  public class Word
  {
    public Word(int initial, int end, string word)
    {
      mInitialPosition = initial;
      mEndPosition = end;
      mWordContent = word;
    }

    public int InitialPosition { get { return mInitialPosition; } }
    public int EndPosition { get { return mEndPosition; } }
    public string WordContent { get { return mWordContent; } }

    public override int GetHashCode()
    {
      // A value of -1 means the hash has not been computed yet; it is computed once from the
      // content and then reused.
      if (mHashCodeToCompare == -1)
      {
        mHashCodeToCompare = mWordContent.GetHashCode();
      }
      return mHashCodeToCompare;
    }

    public override bool Equals(object obj)
    {
      Word w = obj as Word;
      if (w == null) return false;

      return GetHashCode() == w.GetHashCode();
    }

    int mInitialPosition;
    int mEndPosition;
    string mWordContent;
    int mHashCodeToCompare = -1;
  }
}
