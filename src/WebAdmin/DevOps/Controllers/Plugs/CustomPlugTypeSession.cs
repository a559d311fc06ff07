/*
 * Keeps one CustomPlugTypeModel in the ASP.NET session as JSON under a fixed key, and hands it
 * back exactly once: Pop gives null when nothing is stored.
 */
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;

using WebAdmin.DevOps.Models;

using PlugConfigModel = WebAdmin.DevOps.Models.PlugConfigModel;

namespace WebAdmin.DevOps.Controllers.Plugs
{
    public class CustomPlugTypeSession
    {
        internal static void Set(ISession session, CustomPlugTypeModel model)
        {
            session.Set(MODEL_KEY, model);
        }

        internal static CustomPlugTypeModel Pop(ISession session)
        {
            CustomPlugTypeModel result = session.Get<CustomPlugTypeModel>(MODEL_KEY);

            if (result == null)
            {
                return null;
            }

            // The entry is removed before returning, so a second Pop in a later request gives
            // null.
            session.Remove(MODEL_KEY);
            return result;
        }

        const string MODEL_KEY = "CustomPlugTypeModel";
    }
}
