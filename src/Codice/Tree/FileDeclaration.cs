using System.Collections.Generic;

namespace Codice.Tree
{
    /// <summary>
    /// The root of a file's tree. Its Identifier is the file name; its Text is the whole content,
    /// which the merge rebuilds from the children's offsets. ParsingErrors is null when the file
    /// parsed clean.
    /// </summary>
    public class FileDeclaration : ContainerDeclaration
    {
        public List<Error> ParsingErrors { get; set; }

        public string Content { get; private set; }

        public override string FileIdentifier
        {
            get { return Identifier; }
        }

        public FileDeclaration(
            string fileName,
            string content,
            LocationSpan locationSpan,
            List<Error> parsingErrors) :
            base(
                fileName,
                "file",
                null,
                null,
                null,
                locationSpan,
                string.Empty,
                string.Empty,
                0,
                content == null ? 0 : content.Length)
        {
            Content = content ?? string.Empty;
            ParsingErrors = parsingErrors;
        }

        public bool HasParsingErrors
        {
            get { return ParsingErrors != null && ParsingErrors.Count > 0; }
        }
    }
}
