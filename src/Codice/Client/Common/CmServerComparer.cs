/*
 * ServerComparer that gets info handlers through CmConnection.Get() and reports every server as
 * different.
 */
using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.Common
{
    internal class CmServerComparer : ServerComparer
    {
        protected override IInfoHandler GetInfoHandler(string server)
        {
            return CmConnection.Get().GetInfoHandler(server);
        }

        public override bool IsSameServer(string server)
        {
            return false;
        }
    }
}
