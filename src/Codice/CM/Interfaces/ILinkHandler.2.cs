/*
 * Declares lookups of repository links by numeric id, by name, or as a full array.
 */
using Codice.CM.Common;

namespace Codice.CM.Interfaces
{
    public interface ILinkHandler
    {
        LinkInfo GetLinkInfo(RepId repId, long linkId);
        LinkInfo GetLinkInfoByName(RepId repId, string lnkName);
        LinkInfo[] GetLinkList(RepId repId);
    }
}
