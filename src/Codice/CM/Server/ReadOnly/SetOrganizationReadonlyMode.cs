/*
 * Adapts the organization read-only interface to the configured OrganizationReadOnlyMode instance.
 * Enable throws NotSupportedException when none has been initialized, while Disable quietly does
 * nothing in that case. Both sources of active calls and running instances are created once per
 * adapter and reused by every Enable call.
 */
using System;

namespace Codice.CM.Server.ReadOnly
{
    public class SetOrganizationReadonlyMode : ISetOrganizationReadonlyMode
    {
        void ISetOrganizationReadonlyMode.Enable(
            uint orgId, ReadonlyReason reason)
        {
            OrganizationReadOnlyMode readonlyMode = OrganizationReadOnlyMode.GetIfConfigured();

            if (readonlyMode == null)
                throw new NotSupportedException("Organization read-only mode is not supported");

            readonlyMode.Enable(orgId, reason, mGetActiveCalls, mGetRunningInstances);
        }

        void ISetOrganizationReadonlyMode.Disable(
            uint orgId, ReadonlyReason reason)
        {
            OrganizationReadOnlyMode readonlyMode = OrganizationReadOnlyMode.GetIfConfigured();

            if (readonlyMode == null)
                return;

            readonlyMode.Disable(orgId, reason);
        }

        readonly OrganizationReadOnlyMode.IGetActiveCalls mGetActiveCalls = new GetActiveCalls();
        readonly WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances = new GetRunningInstances();
    }
}
