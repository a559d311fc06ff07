using Codice.CM.Server;
using Codice.CM.Server.Devops;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    class DevopsPlugService
    {
        /// <summary>
        /// Production code goes through this method, so a test override replaces the service
        /// everywhere.
        /// </summary>
        internal static IDevopsPlugService Get()
        {
            // If we are testing, force not to use the real thing
            if (mTestingService != null)
                return mTestingService;

            return ServiceGarage.Get().GetDevopsPlugService();
        }

        // For testing purposes, we might override it
        static volatile IDevopsPlugService mTestingService;

        internal static void SetServiceForTesting(IDevopsPlugService service)
        {
            mTestingService = service;
        }

        internal static void ResetServiceForTesting()
        {
            mTestingService = null;
        }
    }
}
