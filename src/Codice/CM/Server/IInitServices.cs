/*
 * Declares a single hook that hands a ServiceGarage to the implementer.
 */
namespace Codice.CM.Server
{
    public interface IInitServices
    {
        void SetGarage(ServiceGarage garage);
    }
}
