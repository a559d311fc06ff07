using Codice.CM.Common.Tree;

namespace Codice.Client.Commands.Xlinks
{
    public static class XlinkSpecGenerator
    {
        /// <summary>
        /// The xlink as the client writes it (see ClientXlinkSpec); an empty string for null.
        /// </summary>
        public static string GetSpec(Xlink xlink)
        {
            if (xlink == null)
                return string.Empty;

            ClientXlink clientXlink = ClientXlink.IsClientXlink(xlink) ?
                (ClientXlink)xlink : ClientXlink.Clone(xlink);

            return clientXlink.GetClientSpec();
        }
    }
}
