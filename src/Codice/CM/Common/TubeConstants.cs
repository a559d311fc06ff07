/*
 * Shared tube constants: the prefix string and the default tube server host.
 */
namespace Codice.CM.Common
{
    public class TubeConstants
    {
        public const string TubePrefix = "tube:";
        public const string DefaultTubeServer = "relay-service.example";
    }
}
