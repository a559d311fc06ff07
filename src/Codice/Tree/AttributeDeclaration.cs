namespace Codice.Tree
{
    /// <summary>
    /// An attribute (annotation) put on a declaration, with its text as written.
    /// </summary>
    public class AttributeDeclaration
    {
        public string Name { get; private set; }
        public string Text { get; private set; }
        public LocationSpan LocationSpan { get; private set; }

        public AttributeDeclaration(string name, string text, LocationSpan locationSpan)
        {
            Name = name;
            Text = text;
            LocationSpan = locationSpan;
        }
    }
}
