using PlasticPipe5.Codice.CM.Common;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Link types and links between objects, scoped by repId.
    /// </summary>
    public interface ILinkHandler
    {
        LinkInfo CreateLink(long repId, LinkInfo info);
        void DeleteLink(long repId, long linkId);


        void RenameLink(long repId, long linkId, string newName);

        /// <summary>
        /// Establishes relation between srcObjId and dstObjId with the relation
        /// described in lnkName (associated with a LinkInfo).
        /// </summary>
        /// <param name="repId">Repository where the LinkInfo and the objects
        /// are located.</param>
        /// <param name="linkName">Name of the LinkInfo that descripbes the
        /// relatinship.</param>
        /// <param name="srcObjId"></param>
        /// <param name="dstObjId"></param>
        long LinkObjects(long repId, string linkName, long srcObjId, long dstObjId);
        /// <summary>
        /// This overload sets the link time explicitly in UTC ticks.
        /// </summary>
        long LinkObjects(long repId, string linkName, long srcObjId, long dstObjId, ulong utcTimeTicks);

        void UnlinkObjects(long repId, string linkName, long srcObjId, long dstObjId);



        /// <summary>
        /// Returns the LinkInfo object with the given id in the repository repId.
        /// </summary>
        /// <returns>The LinkInfo object</returns>
        LinkInfo GetLinkInfo(long repId, long linkId);
        LinkInfo GetLinkInfoByName(long repId, string lnkName);

        /// <summary>
        /// Checks for one link between the two objects under the given link name.
        /// </summary>
        bool LinkExists(long repId, string lnkName, long srcObjId, long dstObjId);
        LinkInfo[] GetLinkList(long repId);

        /// <summary>
        /// Indicates wether a link with the name specified in linkName exists
        /// between two objects
        /// </summary>
        /// <param name="lnkName">Name of the link</param>
        /// <param name="initObj">The starting object of the interval</param>
        /// <param name="finalObj">The ending object of the interval</param>
        /// <param name="dstObj">The object to where we should be linked to</param>
        /// <returns></returns>
        bool ExistsIntervalTo(long repId, string lnkName, long initObj, long finalObj, long dstObj);
    }
}
