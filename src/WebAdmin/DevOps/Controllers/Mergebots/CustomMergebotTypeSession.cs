/*
 * Carries a custom mergebot type model across requests in the ASP.NET Core session under one fixed
 * key, so a later request can read it once.
 */
using Microsoft.AspNetCore.Http;

using WebAdmin.DevOps.Models;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    public class CustomMergebotTypeSession
    {
        const string MODEL_KEY = "CustomMergebotTypeModel";

        internal static void Set(ISession session, CustomMergebotTypeModel model)
        {
            SessionExtensions.Set<CustomMergebotTypeModel>(session, MODEL_KEY, model);
        }

        internal static CustomMergebotTypeModel Pop(ISession session)
        {
            CustomMergebotTypeModel result =
                SessionExtensions.Get<CustomMergebotTypeModel>(session, MODEL_KEY);
            if (result == null)
                return null;

            // Removing the key makes the value single-use: a second Pop returns null until Set is
            // called again.
            session.Remove(MODEL_KEY);

            return result;
        }
    }
}
