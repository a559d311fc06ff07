namespace Codice.Client.Commands.Xlinks
{
    public static class ClientXlinkSpec
    {
        /// <summary>
        /// The xlink as the client writes it: "xlink:" or "wxlink:", the changeset (its number
        /// once resolved, else its GUID) and the repository, then "relrepo" and "relserver" when
        /// the repository or the server are relative. E.g. "wxlink:cs:12@lib@localhost:8087".
        /// </summary>
        public static string GetClientSpec(this ClientXlink xlink)
        {
            string changeset = xlink.IsUnresolved ?
                "csguid:" + xlink.ChangesetGuid : "cs:" + xlink.ChangesetId;

            string result = string.Format("{0}{1}@{2}",
                xlink.Writable ? XlinkConstants.WRITABLE_XLINK : XlinkConstants.READONLY_XLINK,
                changeset,
                xlink.RepSpec);

            if (xlink.RelativeRepository)
                result += " " + XlinkConstants.RELATIVE_REPO;

            if (xlink.RelativeServer)
                result += " " + XlinkConstants.RELATIVE_SERVER;

            return result;
        }
    }
}
