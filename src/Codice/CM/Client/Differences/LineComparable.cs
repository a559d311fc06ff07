using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Represents a line of text that can be compared for differences using various algorithms.
    /// This class extends BaseLine and implements IDiffComparable to enable word-level or
    /// character-level comparison with different comparison methods.
    /// </summary>
    /// <remarks>
    /// The class can operate in two granularity modes:
    /// - Word mode: Generates words based on separator characters
    /// - Character mode: Each character is treated as a separate element for comparison
    /// Words are lazily generated on first access to conserve memory.
    /// </remarks>
    public class LineComparable : BaseLine, IDiffComparable
    {
        /// <summary>
        /// Initializes a new instance of the LineComparable class.
        /// </summary>
        /// <param name="content">The text content of the line</param>
        /// <param name="comparisonMethod">The method used to compare content</param>
        /// <param name="bByChars">True to compare by characters; false to compare by words</param>
        public LineComparable(
            string content,
            ComparisonMethodTypes comparisonMethod,
            bool bByChars) : base(content, comparisonMethod)
        {
            // Words are not built here. NumElements or GetElement builds them on first use, and
            // later calls return that same list.
            mbByChars = bByChars;
        }

        // Public Methods ---------------------------------------------------

        /// <summary>
        /// Returns the number of comparable elements (words or characters) in this line.
        /// The words collection is lazily generated on first access.
        /// </summary>
        public int NumElements
        {
            get
            {
                if (mWords == null)
                {
                    mWords = GenerateWords(mContent, mComparisonMethod, mbByChars);
                }

                return mWords.Count;
            }
        }

        /// <summary>
        /// Gets the comparable element at the specified index.
        /// This enables generic comparison algorithms to interact with lines as collections of elements.
        /// </summary>
        /// <param name="index">Zero-based index of the element to retrieve</param>
        /// <returns>The comparable Word element at the specified position</returns>
        public object GetElement(int index)
        {
            if (mWords == null)
            {
                mWords = GenerateWords(mContent, mComparisonMethod, mbByChars);
            }

            // The index must be within 0 to NumElements - 1, or the list indexer throws.
            return mWords[index];
        }

        /// <summary>
        /// Determines whether this line is equal to another IDiffComparable element.
        /// Comparison is based on the normalized content (after stripping ignored characters).
        /// </summary>
        /// <param name="element">The other comparable element to compare with</param>
        /// <returns>True if the normalized contents of both lines are equal; otherwise false</returns>
        public bool Equals(IDiffComparable element)
        {
            // Only another LineComparable can be equal; any other IDiffComparable gives false.
            LineComparable line = element as LineComparable;
            if (line == null)
            {
                return false;
            }

            // Equality compares the text after CalculateComparableContent for this line's
            // comparison method, not the word lists.
            return GetComparableContent() == line.GetComparableContent();
        }

        private string GetComparableContent()
        {
            // Computed once per line and reused by every later Equals call.
            if (mComparableContent == null)
            {
                mComparableContent = CalculateComparableContent(mContent, mComparisonMethod);
            }

            return mComparableContent;
        }

        /// <summary>
        /// Generates a list of Word objects from the given content based on the comparison method.
        /// Leading and trailing ignored characters are stripped before generating words.
        /// </summary>
        /// <param name="content">The text content to process into words</param>
        /// <param name="comparisonMethod">The method used to compare content, determining which characters to ignore</param>
        /// <param name="bByChars">True to generate character-level words; false for word-level grouping</param>
        /// <returns>List of Word objects representing the content</returns>
        private static List<Word> GenerateWords(
            string content,
            ComparisonMethodTypes comparisonMethod,
            bool bByChars)
        {
            if (content == null || content.Length == 0)
            {
                return new List<Word>(0);
            }

            // The ignored-character set is picked by the comparison method's integer value, so
            // every ComparisonMethodTypes member needs an entry at that index in mCharsToStrip.
            char[] charsToIgnored = mCharsToStrip[(int)comparisonMethod];
            // Only leading and trailing ignored characters are dropped. Ignored characters inside
            // the line stay in the words.
            int initialValidPosition = ObtainTheFirstValidPosition(content, charsToIgnored);
            // A line made only of ignored characters gives no elements, the same as an empty line.
            if (initialValidPosition == -1)
            {
                return new List<Word>(0);
            }

            int endValidPosition = ObtainTheLastValidPosition(content, charsToIgnored);

            if (bByChars)
            {
                return GenerateCharWords(content, initialValidPosition, endValidPosition);
            }

            return GenerateWords(content, initialValidPosition, endValidPosition);
        }

        /// <summary>
        /// Determines whether a character should be ignored during comparison.
        /// </summary>
        /// <param name="c">The character to check</param>
        /// <param name="charsToIgnored">Array of characters to treat as ignored</param>
        /// <returns>True if the character is in the ignored list; otherwise false</returns>
        private static bool IsIgnoredChar(char c, char[] charsToIgnored)
        {
            foreach (char item in charsToIgnored)
            {
                if (c == item)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the position of the first non-ignored character in the text.
        /// </summary>
        /// <param name="text">The text to scan</param>
        /// <param name="charsToIgnored">Array of characters to treat as ignored (stripped if encountered)</param>
        /// <returns>Index of the first non-ignored character, or 0 if no ignored characters are set, or -1 if all characters are ignored</returns>
        private static int ObtainTheFirstValidPosition(string text, char[] charsToIgnored)
        {
            if (charsToIgnored == null || charsToIgnored.Length == 0)
            {
                // With nothing to ignore, the whole line counts. Content is already known to be
                // non-empty here, so index 0 is valid.
                return 0;
            }

            for (int i = 0; i < text.Length; ++i)
            {
                if (!IsIgnoredChar(text[i], charsToIgnored))
                {
                    return i;
                }
            }

            // All characters are ignored
            return -1;
        }

        /// <summary>
        /// Finds the position of the last non-ignored character in the text.
        /// This scans backwards from the end of the string.
        /// </summary>
        /// <param name="text">The text to scan</param>
        /// <param name="charsToIgnored">Array of characters to treat as ignored (stripped if encountered at end)</param>
        /// <returns>Index of the last non-ignored character, or text.Length-1 if no ignored characters are set, or -1 if all characters are ignored</returns>
        private static int ObtainTheLastValidPosition(string text, char[] charsToIgnored)
        {
            if (charsToIgnored == null || charsToIgnored.Length == 0)
            {
                return text.Length - 1;
            }

            for (int i = text.Length - 1; i >= 0; --i)
            {
                if (!IsIgnoredChar(text[i], charsToIgnored))
                {
                    return i;
                }
            }

            // All characters are ignored
            return -1;
        }

        /// <summary>
        /// Generates a Word for each individual character in the specified range.
        /// Used when character-level comparison granularity is selected.
        /// </summary>
        /// <param name="content">The source content string</param>
        /// <param name="initial">Starting index of the range (inclusive)</param>
        /// <param name="end">Ending index of the range (inclusive)</param>
        /// <returns>List of Word objects, one per character in the range</returns>
        private static List<Word> GenerateCharWords(string content, int initial, int end)
        {
            List<Word> words = new List<Word>();
            for (int i = initial; i <= end; ++i)
            {
                // Start and end are the same index into the untrimmed content. For example, "ab"
                // gives (0, 0, "a") and (1, 1, "b").
                words.Add(new Word(i, i, content[i].ToString()));
            }

            return words;
        }

        /// <summary>
        /// Generates a list of Word objects from content by grouping contiguous characters.
        /// Consecutive spaces and tabs are grouped into a single word.
        /// Separators (ASCII characters other than letters, digits and underscore) split words.
        /// </summary>
        /// <param name="content">The text to process</param>
        /// <param name="initialValidPosition">First character index to include</param>
        /// <param name="endValidPosition">Last character index to include</param>
        /// <returns>List of Word objects representing the grouped content</returns>
        private static List<Word> GenerateWords(
            string content,
            int initialValidPosition,
            int endValidPosition)
        {
            List<Word> words = new List<Word>();
            StringBuilder builder = new StringBuilder();

            // The first valid character always opens a word, so this path returns at least one
            // element.
            builder.Append(content[initialValidPosition]);
            char currentChar = content[initialValidPosition];
            int wordInitialPosition = initialValidPosition;

            for (int i = initialValidPosition + 1; i <= endValidPosition; i++)
            {
                char nextChar = content[i];
                // A separator closes the current word unless both it and the previous character
                // are blanks. Runs of spaces and tabs therefore merge, while each punctuation
                // character becomes its own word. With nothing stripped, "foo(bar)  x" gives foo,
                // (, bar, ), the two blanks, and x.
                if (IsSeparator(nextChar))
                {
                    if (!IsSpace(nextChar) || !IsSpace(currentChar))
                    {
                        Word newWord = new Word(
                            wordInitialPosition,
                            i - 1,
                            builder.ToString());
                        words.Add(newWord);
                        wordInitialPosition = i;
                        builder = new StringBuilder();
                    }
                }
                else if (IsSeparator(currentChar))
                {
                    if (!IsSpace(currentChar) || !IsSpace(nextChar))
                    {
                        Word word = new Word(
                            wordInitialPosition,
                            i - 1,
                            builder.ToString());
                        words.Add(word);
                        wordInitialPosition = i;
                        builder = new StringBuilder();
                    }
                }

                builder.Append(nextChar);
                currentChar = nextChar;
            }

            // Word positions are inclusive indexes into the original content, counted from before
            // any stripped prefix. The last word ends at endValidPosition, so trailing ignored
            // characters are never part of it.
            Word lastWord = new Word(
                wordInitialPosition,
                endValidPosition,
                builder.ToString());
            words.Add(lastWord);
            return words;
        }

        /// <summary>
        /// Checks if a character is an empty space character (tab or space).
        /// </summary>
        private static bool IsSpace(char c)
        {
            return c == '\t' || c == ' ';
        }

        /// <summary>
        /// Determines whether a character is a separator that terminates a word.
        /// </summary>
        /// <param name="c">Character to evaluate</param>
        /// <returns>True if the character is nonalphanumeric word separator (i.e., EOL, space, punctuation, etc.); otherwise false</returns>
        private static bool IsSeparator(char c)
        {
            // Only ASCII letters, digits and '_' join words with their neighbours. Every character
            // above 127 also counts as a word character, so non-ASCII text groups with adjacent
            // letters. ASCII control characters, blanks and punctuation are separators.
            if (c >= 'A' && c <= 'Z')
            {
                return false;
            }

            if (c >= '0' && c <= '9')
            {
                return false;
            }

            if (c == '_')
            {
                return false;
            }

            if (c >= 'a' && c <= 'z')
            {
                return false;
            }

            if (c > 127)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Internal list of Word objects. Lazily initialized on first access.
        /// Contains either word-level words or character-level words depending on mbByChars.
        /// </summary>
        private IList mWords;

        /// <summary>
        /// Flag indicating whether to generate words by character (true) or by word grouping (false).
        /// </summary>
        private bool mbByChars;

        /// <summary>
        /// Cached normalized comparable content. Null until first access via Equals.
        /// </summary>
        private string mComparableContent;
    }
}
