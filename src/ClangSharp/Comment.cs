namespace ClangSharp
{
    public class Comment
    {
        /// <summary>
        /// Gets a <see cref="SourceLocation"/> for the current <see cref="Comment"/>.
        /// </summary>
        public SourceLocation Location { get; internal set; }

        /// <summary>
        /// Gets a <see cref="SourceRange"/> for the current <see cref="Comment"/>.
        /// </summary>
        public SourceRange Extent { get; internal set; }

        public string Spelling { get; internal set; }

        /// <summary>
        /// Any spelling not starting with "//", such as a block comment, counts as not single-line,
        /// even if it fits on one line.
        /// </summary>
        public bool IsSingleLine => Spelling.StartsWith("//");

        public override string ToString() => Spelling;
    }   
}
