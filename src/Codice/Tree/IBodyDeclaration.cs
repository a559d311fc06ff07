namespace Codice.Tree
{
    /// <summary>
    /// A declaration with a body (a method, a property accessor...): the body's text lets a
    /// renamed declaration be recognised by its unchanged content.
    /// </summary>
    public interface IBodyDeclaration
    {
        string Body { get; }
    }
}
