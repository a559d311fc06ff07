/*
 * Turns a secured object into a short text label for log and error messages, such as "repserver",
 * "rep:<id>", "id:<obj>@rep:<rep>", "reptrigger:<id>" or "path:<path>". The out overload also
 * returns the repository id when the object belongs to one, and RepId.Invalid otherwise.
 * Unrecognized types give an empty string.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    internal class DescFromSOT
    {
        DescFromSOT() {}

        internal static string GetDesc(SOT obj)
        {
            RepId dummyRepId;
            return GetDesc(obj, out dummyRepId);
        }

        internal static string GetDesc(SOT obj, out RepId repId)
        {
            repId = RepId.Invalid;

            if (obj is SOTRepositoryServer)
                return "repserver";

            if (obj is SOTRepository)
            {
                repId = ((SOTRepository)obj).RepId;
                return "rep:" + ((SOTRepository)obj).RepId.ToString();
            }

            if (obj is SOTRepObject)
            {
                SOTRepObject objSOT = (SOTRepObject)obj;
                repId = objSOT.RepId;

                long objId = objSOT.ObjId;

                return string.Format("id:{0}@rep:{1}",
                    objId, repId);
            }

            if (obj is SOTTrigger)
                return "reptrigger:" +
                    ((SOTTrigger)obj).ObjId.ToString();

            if (obj is SOTPath)
                return "path:" + ((SOTPath)obj).Path;

            return string.Empty;
        }
    }
}
