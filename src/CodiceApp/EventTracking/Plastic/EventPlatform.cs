/*
 * The operating systems an event can name, or Unknown for others.
 */
namespace CodiceApp.EventTracking.Plastic
{
    public enum EventPlatform
    {
        Unknown,
        Windows,
        Linux,
        MacOS
    }
}
