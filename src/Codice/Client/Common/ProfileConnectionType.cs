/*
 * Profile connection modes, automatic or on demand, with Automatic as the default.
 */
namespace Codice.Client.Common
{
    public enum ProfileConnectionType
    {
        Automatic,
        OnDemand
    }
}
