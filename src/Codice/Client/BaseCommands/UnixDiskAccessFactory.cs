/*
 * Always supplies a new NetUnixDiskAccess as the IUnixDiskAccess implementation.
 */
namespace Codice.Client.BaseCommands
{
    internal class UnixDiskAccessFactory
    {
        internal static IUnixDiskAccess GetFSResolver()
        {
            return new NetUnixDiskAccess();
        }
    }
}
