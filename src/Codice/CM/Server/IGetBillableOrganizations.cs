/*
 * Declares listing the organizations that are billable as a list.
 */
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public interface IGetBillableOrganizations
    {
        List<BillableOrganization> GetBillableOrganizations();
    }
}
