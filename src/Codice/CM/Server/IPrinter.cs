namespace Codice.CM.Server
{
    /// <summary>
    /// Output of the server stats and shell commands. The output is a composite format string.
    /// </summary>
    public interface IPrinter
    {
        void Print(string output, params object[] args);
    }
}
