/*
 * Declares parsing of one text line into a rule-value pair.
 */
namespace Codice.Client.BaseCommands
{
    public interface IPathValueLineParser
    {
        RuleValuePair ParseLine(string line);
    }
}
