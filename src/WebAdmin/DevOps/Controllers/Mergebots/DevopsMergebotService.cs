/*
 * Returns the mergebot service from ServiceGarage unless a test service has been set, which then
 * replaces it until ResetServiceForTesting clears it.
 */
using Codice.CM.Server;
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    internal class DevopsMergebotService
    {
        internal static IDevopsMergebotService Get()
        {
            if (mTestingService != null)
                return mTestingService;

            return ServiceGarage.Get().GetDevopsMergebotService();
        }

        internal static void SetServiceForTesting(
            IDevopsMergebotService service)
        {
            mTestingService = service;
        }

        internal static void ResetServiceForTesting()
        {
            mTestingService = null;
        }

        /// <summary>
        /// Volatile, so a service set by one thread is seen by other threads calling Get.
        /// </summary>
        volatile static IDevopsMergebotService mTestingService;
    }
}
