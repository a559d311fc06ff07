/*
 * Declares a request for count new object ids in one repository, returned as a List of long.
 */
namespace Codice.CM.Server
{
    public interface IRepositoryIdProvider
    {
        System.Collections.Generic.List<long> GetNextRepositoryObjectIds(
            uint orgId, 
            Codice.CM.Common.RepId repId,
            int count);
    }
}
