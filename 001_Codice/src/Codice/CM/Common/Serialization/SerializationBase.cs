using Codice.LogWrapper;

namespace Codice.CM.Common.Serialization
{
    public abstract class SerializationBase
    {
        /// <summary>
        /// Implementations must read fields in the same order Serialize writes them.
        /// </summary>
        public abstract void Serialize(PlasticBinaryWriter writer);

        public abstract void Deserialize(PlasticBinaryReader reader);

        protected static readonly ILog mLog = LogManager.GetLogger("Serialization");
    }
}
