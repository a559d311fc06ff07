/*
 * Reads console lines, checks that inputs were consumed, and closes.
 */
namespace Codice.Client.Common
{
    public interface IConsoleReader
    {
        string ReadLine();

        void CheckInputsConsumed();

        void Close();
    }
}
