/*
 * Keeps a mergebot form's model and its raw posted values in the session between requests, so the
 * form can be rebuilt after a round trip. Set stores both. The Pop methods read them, remove them
 * and rebuild a full model through MergebotConfigModelBuilder. UpdateFieldIfExists edits one value
 * in the pending form state.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using WebAdmin.DevOps.Models;
using WebAdmin.WebApi.Models;

namespace WebAdmin.DevOps.Controllers.Mergebots
{
    public static class MergebotSession
    {
        const string MODEL_KEY = "MergebotModel";
        const string FORM_KEY = "MergebotFormState";
        /// <summary>
        /// Passed as the organization id when rebuilding a creation model, so the profile template
        /// path is resolved for organization 0.
        /// </summary>
        const uint NO_ORGANIZATION = 0;

        internal static void Set(ISession session, MergebotConfigModel model, IFormCollection form)
        {
            session.Set(MODEL_KEY, model);
            session.Set(FORM_KEY, form.ToDictionary());
        }

        internal static MergebotConfigModel PopForEdit(
            uint orgId,
            ISession session,
            List<UserApiKey> userApiKeys,
            string mergebotName)
        {
            // A missing model means no form is pending, and then the form state is left untouched.
            MergebotConfigModel model = session.Get<MergebotConfigModel>(MODEL_KEY);

            if (model == null)
            {
                return null;
            }

            Dictionary<string, string> formState = session.Get<Dictionary<string, string>>(FORM_KEY);

            // Both keys are removed before rebuilding, so a second pop returns null.
            session.Remove(MODEL_KEY);
            session.Remove(FORM_KEY);

            return MergebotConfigModelBuilder.BuildUpdatedModelForEdition(
                orgId, mergebotName, model, formState, userApiKeys);
        }

        /// <summary>
        /// Creation counterpart of PopForEdit, rebuilt for the given mergebot type.
        /// </summary>
        internal static MergebotConfigModel PopForNew(
            ISession session,
            List<UserApiKey> userApiKeys,
            string mergebotType)
        {
            MergebotConfigModel model = session.Get<MergebotConfigModel>(MODEL_KEY);

            if (model == null)
            {
                return null;
            }

            Dictionary<string, string> formState = session.Get<Dictionary<string, string>>(FORM_KEY);

            session.Remove(MODEL_KEY);
            session.Remove(FORM_KEY);

            return MergebotConfigModelBuilder.BuildUpdatedModelForCreation(
                NO_ORGANIZATION, model, formState, userApiKeys, mergebotType);
        }

        /// <summary>
        /// Does nothing when no form state is stored. Otherwise the indexer adds or overwrites the
        /// key and the dictionary is stored again.
        /// </summary>
        internal static void UpdateFieldIfExists(ISession session, string key, string value)
        {
            Dictionary<string, string> formState = session.Get<Dictionary<string, string>>(FORM_KEY);

            if (formState == null)
            {
                return;
            }

            session.Remove(FORM_KEY);

            formState[key] = value;

            session.Set(FORM_KEY, formState);
        }
    }
}
