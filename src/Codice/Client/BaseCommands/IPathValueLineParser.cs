/*
 * Parses one text line into a rule and value pair, returning false on failure.
 */
namespace Codice.Client.BaseCommands
{
    public interface IPathValueLineParser<T>
    {
        bool TryParseLine(System.ReadOnlySpan<char> line, out RuleValuePair<T> ruleInfo);
    }
}
