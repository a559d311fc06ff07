/*
 * Adapts an IGetOrganizationId provider to the PlasticPipe server stub interface of the same name.
 */
namespace Codice.CM.Server
{
    internal class PlasticPipeGetOrganizationId : PlasticPipe.PlasticProtocol.Server.Stubs.IGetOrganizationId
    {
        internal PlasticPipeGetOrganizationId(IGetOrganizationId getOrganizationId)
        {
            mGetOrganizationId = getOrganizationId;
        }

        /// <summary>
        /// With no provider, every organization maps to id 0.
        /// </summary>
        uint PlasticPipe.PlasticProtocol.Server.Stubs.IGetOrganizationId.Get(string organization)
        {
            if (mGetOrganizationId != null)
                return mGetOrganizationId.GetOrganizationId(organization);

            return 0;
        }

        readonly IGetOrganizationId mGetOrganizationId;
    }
}
