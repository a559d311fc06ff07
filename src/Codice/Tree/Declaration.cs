using System.Collections.Generic;
using System.Threading;

namespace Codice.Tree
{
    /// <summary>
    /// One declaration of a file as a parser reads it. Every declaration gets a fresh Id; the
    /// differences calculation copies the Id of a source declaration onto the destination
    /// declaration it is matched with, so equal Ids mean "the same declaration".
    /// Offsets are character positions in the file content, the end one exclusive; -1 when the
    /// parser didn't give them.
    /// </summary>
    public class Declaration
    {
        public int Id { get; set; }

        public string Identifier { get; set; }

        public string Alias { get; set; }

        /// <summary>
        /// The kind the parser gives (class, method, field...). Two declarations of different
        /// kinds are never matched.
        /// </summary>
        public string Kind { get; set; }

        public List<AttributeDeclaration> Attributes { get; private set; }

        public List<string> LeadingComments { get; private set; }

        public List<string> TrailingComments { get; private set; }

        public LocationSpan LocationSpan { get; private set; }

        public string Text { get; set; }

        public int StartOffset { get; set; }

        public int EndOffset { get; set; }

        public virtual string FileIdentifier
        {
            get { return null; }
        }

        public Declaration(
            string identifier,
            string alias,
            List<AttributeDeclaration> attributes,
            List<string> leadingComments,
            List<string> trailingComments,
            LocationSpan locationSpan,
            string text) :
            this(
                identifier,
                alias,
                attributes,
                leadingComments,
                trailingComments,
                locationSpan,
                text,
                -1,
                -1)
        {
        }

        public Declaration(
            string identifier,
            string alias,
            List<AttributeDeclaration> attributes,
            List<string> leadingComments,
            List<string> trailingComments,
            LocationSpan locationSpan,
            string text,
            int startOffset,
            int endOffset)
        {
            Id = NewId();
            Identifier = identifier;
            Alias = alias;
            Kind = GetType().Name;
            Attributes = attributes;
            LeadingComments = leadingComments;
            TrailingComments = trailingComments;
            LocationSpan = locationSpan ?? LocationSpan.Default;
            Text = text ?? string.Empty;
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Kind, Identifier);
        }

        static int NewId()
        {
            return Interlocked.Increment(ref mLastId);
        }

        static int mLastId;
    }
}
