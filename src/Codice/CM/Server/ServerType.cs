/*
 * Byte enum with implicit values: Local is 0, so it is the default, and Cloud2 is 1.
 */
namespace Codice.CM.Server
{
    public enum ServerType : byte
    {
        Local,
        Cloud2
    }
}
