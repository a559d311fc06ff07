/*
 * Supplies the running-instance count to WaitForSingleRunningInstance by asking the object that
 * ServiceGarage.Get() returns.
 */
namespace Codice.CM.Server
{
    internal class GetRunningInstances : WaitForSingleRunningInstance.IGetRunningInstances
    {
        int WaitForSingleRunningInstance.IGetRunningInstances.Get()
        {
            return ServiceGarage.Get().GetRunningInstances();
        }
    }
}
