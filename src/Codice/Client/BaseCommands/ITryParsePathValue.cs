/*
 * Tries to parse a span of characters into a value of type T.
 */
namespace Codice.Client.BaseCommands
{
    public interface ITryParsePathValue<T>
    {
        bool TryParse(System.ReadOnlySpan<char> valueSpan, out T value);
    }
}
