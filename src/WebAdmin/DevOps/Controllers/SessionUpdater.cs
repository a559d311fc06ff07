/*
 * Helpers shared by the DevOps controllers. SessionUpdater forwards a field update to the mergebot
 * form held in session. ToDictionary flattens posted form values into a string dictionary. The
 * Set/Get session extensions store any object as a JSON string with Newtonsoft.Json and read it
 * back. Get returns default(T), null for classes, when the key is absent.
 */
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using WebAdmin.DevOps.Controllers.Mergebots;

namespace WebAdmin.DevOps.Controllers
{
    public static class SessionUpdater
    {
        internal static void UpdateMergebotConfigSession(Controller controller, string fieldName, string newValue)
        {
            MergebotSession.UpdateFieldIfExists(controller.HttpContext.Session, fieldName, newValue);
        }
    }

    public static class IFormCollectionExtensions
    {
        public static IDictionary<string, string> ToDictionary(this IFormCollection form)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (string key in form.Keys)
            {
                // Converting StringValues to string joins repeated values with commas. For
                // example, a key posted twice with "a" and "b" becomes "a,b".
                result[key] = (string)form[key];
            }

            return result;
        }
    }

    public static class SessionExtensions
    {
        public static void Set<T>(this ISession session, string key, T value)
        {
            session.SetString(key, Newtonsoft.Json.JsonConvert.SerializeObject(value));
        }

        public static T Get<T>(this ISession session, string key)
        {
            string jsonString = session.GetString(key);
            // GetString returns null for a missing key, which is why Get returns default(T)
            // without deserializing.
            return jsonString == null ? default(T) : Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonString);
        }
    }
}
