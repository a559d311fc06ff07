/*
 * Holds one side's text and its split into lines; a line ends at "\n" or at a "\r" not followed by
 * "\n", and keeps that end.
 */
using System.Text;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// The text of one side of a diff, split in lines that keep their end of line.
    /// </summary>
    public class DiffContent
    {
        public string Text { get; private set; }
        public TextFile TextFile { get; private set; }

        public static DiffContent Build(string text)
        {
            DiffContent result = new DiffContent();
            // A null text becomes empty, which gives a TextFile with no lines.
            result.Text = text ?? string.Empty;
            result.TextFile = BuildTextFile(result.Text, ComparisonMethodTypes.NotIgnore);
            return result;
        }

        internal static TextFile BuildTextFile(string text, ComparisonMethodTypes comparisonMethod)
        {
            TextFile result = new TextFile(comparisonMethod, Encoding.UTF8);

            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
                {
                    result.AddLine(text.Substring(start, i + 1 - start));
                    start = i + 1;
                }
            }

            // Text after the last line end becomes a final line, and text ending in a line end
            // adds no empty one, so "a\r\nb\rc" gives "a\r\n", "b\r" and "c".
            if (start < text.Length)
                result.AddLine(text.Substring(start));

            return result;
        }
    }
}
