using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public static partial class BranchNameResolver
    {
        /// <summary>
        /// Gives the resolver the id, parent id and name of the requested branches.
        /// </summary>
        public interface IDataProvider
        {
            List<IBranchNameResolverData> GetBranchNameResolverDatas(
                uint orgId, RepId repId, ICollection<long> brIds);
        }
    }
}
