/*
 * Declares read-only link lookups in a repository: by id, by name, or all links as an array.
 */
namespace Codice.CM.Interfaces
{
    public interface ILinkHandler
    {
        Codice.CM.Common.LinkInfo GetLinkInfo(
            Codice.CM.Common.RepId repId,
            long linkId);

        Codice.CM.Common.LinkInfo GetLinkInfoByName(
            Codice.CM.Common.RepId repId,
            string lnkName);

        Codice.CM.Common.LinkInfo[] GetLinkList(Codice.CM.Common.RepId repId);
    }
}
