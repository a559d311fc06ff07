/*
 * Holds the text-diff support types: turning a comparison-method name into ComparisonMethodTypes,
 * a base line class that reduces a line's text to the form compared under that method, and plain
 * containers for diff results. TryGetTypeFromString tries enum names first, then lowercase current
 * and older spellings, and falls back to NotIgnore. BaseLine stores the raw content and the
 * method. Its static helpers compute the comparable text and a byte view of a string for derived
 * classes. DiffCollection keeps ItemDiff entries in order, while DifferenceRange, MoveBlock and
 * DifferencesBlock group line positions.
 */
using System;

namespace Codice.CM.Client.Differences
{
    /// <summary>
    /// Converts between comparison-method strings, the enum and its integer index.
    /// </summary>
    public static class ComparisonMethod
    {
        public static bool TryGetTypeFromString(
            string comparisonMethod,
            out ComparisonMethodTypes comparisonType)
        {
            // Null or empty input yields NotIgnore together with false, so callers always receive
            // a usable value.
            if (comparisonMethod == null || comparisonMethod == string.Empty)
            {
                comparisonType = ComparisonMethodTypes.NotIgnore;
                return false;
            }

            // Enum names are tried first, ignoring case. Any parse failure is swallowed and the
            // spellings below are tried next. Enum.Parse also accepts numeric strings.
            try
            {
                comparisonType = (ComparisonMethodTypes)Enum.Parse(
                    typeof(ComparisonMethodTypes),
                    comparisonMethod,
                    true);

                return true;
            }
            catch { }

            // Example: "Eol&WhiteSpaces" is not an enum name, so it is lowered to
            // "eol&whitespaces" and yields IgnoreEolWhiteSpaces.
            comparisonMethod = comparisonMethod.ToLower();
            switch (comparisonMethod)
            {
                case COMPARISON_RECOGNIZE_ALL:
                case OLD_COMPARISON_IGNORE_NONE:
                    comparisonType = ComparisonMethodTypes.NotIgnore;
                    break;
                case COMPARISON_IGNORE_EOL:
                case OLD_COMPARISON_IGNORE_EOL:
                    comparisonType = ComparisonMethodTypes.IgnoreEol;
                    break;
                case COMPARISON_IGNORE_WHITESPACES:
                case OLD_COMPARISON_IGNORE_WHITESPACES:
                    comparisonType = ComparisonMethodTypes.IgnoreWhiteSpaces;
                    break;
                case COMPARISON_IGNORE_EOLWHITESPACES:
                case OLD_COMPARISON_IGNORE_EOLWHITESPACES:
                    comparisonType = ComparisonMethodTypes.IgnoreEolWhiteSpaces;
                    break;
                // Unknown text still sets NotIgnore, so the out value is defined even when false
                // is returned.
                default:
                    comparisonType = ComparisonMethodTypes.NotIgnore;
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike TryGetTypeFromString, this is case-sensitive and throws for a null or unknown
        /// name instead of returning false. It returns the member's integer value.
        /// </summary>
        public static int GetTypeIndexFromString(string typeString)
        {
            return (int)Enum.Parse(typeof(ComparisonMethodTypes), typeString);
        }

        /// <summary>
        /// Inverse of GetTypeIndexFromString. An index that no member has comes back as its digits,
        /// so 99 gives "99".
        /// </summary>
        public static string GetStringFromTypeIndex(int index)
        {
            return ((ComparisonMethodTypes)index).ToString();
        }

        /// <summary>
        /// Older spellings that are still accepted, kept lowercase to match the lowered input in
        /// TryGetTypeFromString.
        /// </summary>
        const string OLD_COMPARISON_IGNORE_NONE = "none";
        const string OLD_COMPARISON_IGNORE_EOL = "eol";
        const string OLD_COMPARISON_IGNORE_WHITESPACES = "whitespaces";
        const string OLD_COMPARISON_IGNORE_EOLWHITESPACES = "eol&whitespaces";

        /// <summary>
        /// Current spellings, also lowercase for the same reason.
        /// </summary>
        const string COMPARISON_RECOGNIZE_ALL = "recognizeall";
        const string COMPARISON_IGNORE_EOL = "ignoreeol";
        const string COMPARISON_IGNORE_WHITESPACES = "ignorewhitespaces";
        const string COMPARISON_IGNORE_EOLWHITESPACES = "ignoreeolandwhitespaces";
    }

    /// <summary>
    /// Base for line types. It keeps the original text in mContent, which Content and ToString
    /// return unchanged, along with the method under which derived classes compare it through
    /// CalculateComparableContent.
    /// </summary>
    public abstract class BaseLine
    {
        public string Content { get { return mContent; } }

        protected BaseLine(
            string content,
            ComparisonMethodTypes comparisonMethod)
        {
            mContent = content;
            mComparisonMethod = comparisonMethod;
        }

        public override string ToString()
        {
            return mContent;
        }

        /// <summary>
        /// Every null character is first replaced with FDH_CHAR, so the result never contains '\0'.
        /// IgnoreEol and IgnoreEolWhiteSpaces trim both ends using the strip row chosen by the
        /// method's integer value. IgnoreWhiteSpaces goes through GetContentWithoutSpaces to keep
        /// the trailing line ending. Any other method returns the text as is.
        /// </summary>
        protected static string CalculateComparableContent(
            string content,
            ComparisonMethodTypes comparisonMethod)
        {
            string safeContent = content.Replace('\0', FDH_CHAR);

            switch (comparisonMethod)
            {
                case ComparisonMethodTypes.IgnoreEol:
                case ComparisonMethodTypes.IgnoreEolWhiteSpaces:
                    return safeContent.Trim(mCharsToStrip[(int)comparisonMethod]);

                case ComparisonMethodTypes.IgnoreWhiteSpaces:
                    return GetContentWithoutSpaces(safeContent);

                default:
                    return safeContent;
            }
        }

        /// <summary>
        /// Casts each char to a byte, keeping only its low 8 bits, so the array length equals the
        /// character count. For example 'ý' (U+00FD) becomes 0xFD, and a char above U+00FF loses
        /// its high byte.
        /// </summary>
        protected static byte[] GetRawBytes(string source)
        {
            int length = source.Length;
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
            {
                result[i] = (byte)source[i];
            }

            return result;
        }

        /// <summary>
        /// Scans backwards from the end. '\r' and '\n' are gathered into whiteSpaces in their
        /// original order, and '\0' and FDH_CHAR are passed over. The first other character cuts
        /// content just after itself, dropping those trailing characters. The rest is trimmed with
        /// the IgnoreWhiteSpaces strip row and the gathered ending is appended again. For "a\r\n"
        /// the scan gathers "\r\n" and cuts content to "a", and the result is the trimmed "a"
        /// followed by "\r\n".
        /// </summary>
        static string GetContentWithoutSpaces(string content)
        {
            string whiteSpaces = string.Empty;
            for (int i = content.Length - 1; i >=0 ; i--)
            {
                char currentChar = content[i];

                if (currentChar == '\r' || currentChar == '\n')
                {
                    whiteSpaces = currentChar + whiteSpaces;
                    continue;
                }

                switch (currentChar)
                {
                    case '\0':  
                    case FDH_CHAR:
                        continue;
                    default:
                        content = content.Substring(0, i + 1);
                        break;
                }    

                break;            
            }

            // When the text is only line-ending characters, content was never cut and equals
            // whiteSpaces. It is then returned as is instead of being trimmed and getting the
            // ending appended to it once more.
            if (content == whiteSpaces)
                return content;

            return content.Trim(mCharsToStrip[(int)ComparisonMethodTypes.IgnoreWhiteSpaces]) +
                whiteSpaces;
        }

        /// <summary>
        /// One strip set per comparison method, indexed by (int)ComparisonMethodTypes. Reordering
        /// this table or the enum's values changes which characters each method strips.
        /// </summary>
        protected static readonly char[][] mCharsToStrip = {
            new char[] {'\r', '\n'},
            new char[] {' ', '\t'},
            new char[] {' ', '\t', '\r', '\n'},
            new char[] {}
        };

        const char FDH_CHAR = 'ý';

        protected string mContent;
        protected ComparisonMethodTypes mComparisonMethod;
    }

    /// <summary>
    /// Typed list of ItemDiff entries over CollectionBase. Entries keep the order in which they
    /// were added.
    /// </summary>
    [Serializable]
    public class DiffCollection : System.Collections.CollectionBase
    {
        public ItemDiff this[int index]
        {
            get
            {
                return (ItemDiff)(List[index]);
            }
            set
            {
                List[index] = value;
            }
        }

        public int Add(ItemDiff item)
        {
            return List.Add(item);
        }

        public int Add(int baseLine, int line, DifferenceType type,
            string newText, string oldText)
        {
            return List.Add(new ItemDiff(baseLine, line, type, newText, oldText));
        }

        public void AddRange(DiffCollection collection)
        {
            foreach (ItemDiff item in collection)
                List.Add(item);
        }

        /// <summary>
        /// Equal only when the counts match and each pair at the same index is equal by
        /// ItemDiff.Equals, so the same items in another order compare unequal. A null argument
        /// throws on compare.Count.
        /// </summary>
        public bool Equals(DiffCollection compare)
        {
            if (Count != compare.Count)
                return false;

            for (int i = 0; i < Count; i++)
            {
                if (!this[i].Equals(compare[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reverses in place by first building a reversed copy and then writing it back by index.
        /// Assigning this[i] from the opposite end in a single pass would overwrite items not yet
        /// read. Example: [a, b, c] becomes [c, b, a].
        /// </summary>
        internal void InvertedOrder()
        {
            DiffCollection collection = new DiffCollection();

            for (int i = List.Count - 1; i >= 0; i--)
                collection.Add(this[i]);

            for (int i = 0; i < collection.Count; i++)
                this[i] = collection[i];
        }
    }

    /// <summary>
    /// Pair of line numbers that cannot be changed after construction. The constructor does not
    /// check that StartLine is at most EndLine.
    /// </summary>
    public class DifferenceRange
    {
        public int StartLine { get { return mStartLine; } }
        public int EndLine { get { return mEndLine; } }

        public DifferenceRange(
            int startLine,
            int endLine)
        {
            mStartLine = startLine;
            mEndLine = endLine;
        }

        int mStartLine;
        int mEndLine;
    }

    /// <summary>
    /// Pairs a range in the base text with the matching range in the compared text. The four-int
    /// constructor builds both ranges.
    /// </summary>
    public class MoveBlock
    {
        public DifferenceRange BaseRange { get { return mBaseRange; } }
        public DifferenceRange CompareRange { get { return mCompareRange; } }

        public MoveBlock(
            DifferenceRange baseRange,
            DifferenceRange compareRange)
        {
            mBaseRange = baseRange;
            mCompareRange = compareRange;
        }

        public MoveBlock(
            int baseStartLine,
            int baseEndLine,
            int compareStartLine,
            int compareEndLine)
            : this(
                new DifferenceRange(baseStartLine, baseEndLine),
                new DifferenceRange(compareStartLine, compareEndLine))
        {
        }

        DifferenceRange mBaseRange;
        DifferenceRange mCompareRange;
    }

    public class DifferencesBlock
    {
        public int InitialBasePosition;
        public int EndBasePosition;
        public int InitialComparePosition;
        public int EndComparePosition;
        public DiffCollection Differences;

        /// <summary>
        /// -1 marks a position not yet set. Differences starts empty rather than null, so callers
        /// can add to it directly.
        /// </summary>
        public DifferencesBlock()
        {
            InitialBasePosition = -1;
            InitialComparePosition = -1;
            EndBasePosition = -1;
            EndComparePosition = -1;
            Differences = new DiffCollection();
        }
    }
}
