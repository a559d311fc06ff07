/*
 * Decides whether a file is binary from its path, name and extension, optionally using a
 * predictor.
 */
namespace Codice.Client.BaseCommands
{
    public interface IFileTypeChecker
    {
        bool IsBinary(
            string fullPath, string fileName, string extension, bool bUseFileTypePredictor);
    }
}
