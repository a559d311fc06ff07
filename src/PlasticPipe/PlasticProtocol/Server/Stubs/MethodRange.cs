using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// The methods a stub serves, from Begin to End, both included, by their numeric id.
    /// </summary>
    public class MethodRange
    {
        public PlasticMethods Begin;
        public PlasticMethods End;

        public bool Contains(PlasticMethods method)
        {
            return method >= Begin && method <= End;
        }
    }
}
