/*
 * Defines string constants and ClientXlink, an Xlink that also carries a ChangesetId.
 * UNRESOLVED_CSET (-1) is the initial id and marks the link as unresolved. Cloning through
 * CloneClientXlink copies the id along with the base data.
 */
using Codice.CM.Common.Tree;

namespace Codice.Client.Commands.Xlinks
{
    public class XlinkConstants
    {
        public static string WRITABLE = "wxlink";
        public static string READONLY = "xlink";

        public static string WRITABLE_XLINK = WRITABLE + ":";
        public static string READONLY_XLINK = READONLY + ":";

        public static string RELATIVE_REPO = "relrepo";
        public static string RELATIVE_SERVER = "relserver";
    }

    public class ClientXlink : Xlink
    {
        public long ChangesetId = UNRESOLVED_CSET;
        public const long UNRESOLVED_CSET = -1;

        public bool IsUnresolved
        {
            get { return ChangesetId == UNRESOLVED_CSET; }
        }

        public static bool IsClientXlink(Xlink xlink)
        {
            return xlink is ClientXlink;
        }

        /// <summary>
        /// Returns false for null and for any Xlink that is not a ClientXlink.
        /// </summary>
        public static bool IsUnresolvedClientXlink(Xlink xlink)
        {
            if (xlink == null)
                return false;

            if (!IsClientXlink(xlink))
                return false;

            return ((ClientXlink)xlink).IsUnresolved;
        }

        public ClientXlink CloneClientXlink()
        {
            ClientXlink result = new ClientXlink();
            Copy(result);

            return result;
        }

        public override Xlink CloneXlink()
        {
            return CloneClientXlink();
        }

        /// <summary>
        /// Because xlink is typed Xlink, the call binds to a Copy that Xlink declares, not to
        /// ClientXlink.Copy, unlike CloneClientXlink. The new result starts with ChangesetId at
        /// UNRESOLVED_CSET.
        /// </summary>
        public static ClientXlink Clone(Xlink xlink)
        {
            ClientXlink result = new ClientXlink();
            xlink.Copy(result);

            return result;
        }

        /// <summary>
        /// Copying onto itself returns early. Otherwise ChangesetId is copied first, then the base
        /// fields.
        /// </summary>
        public void Copy(ClientXlink dstXlink)
        {
            if (this == dstXlink)
                return;

            dstXlink.ChangesetId = ChangesetId;
            base.Copy(dstXlink);
        }
    }
}
