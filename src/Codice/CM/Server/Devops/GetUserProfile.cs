/*
 * Returns one user's profile within an organization as JSON. The name is resolved to a security
 * identity through the organization's security store. The profile entries are then loaded by org
 * id and turned into a JObject.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using Codice.CM.Common;
using WebAdmin.WebApi.Controllers;
using WebAdmin.WebApi.Controllers.ConfigUi;
using WebAdmin.WebApi.Controllers.Config;
using SecurityManager;

namespace Codice.CM.Server.Devops
{
    class GetUserProfile : IGetUserProfile
    {
        private readonly uint mOrgId;
        private readonly string mOrgName;

        internal GetUserProfile(uint orgId, string orgName)
        {
            mOrgId = orgId;
            mOrgName = orgName;
        }

        JObject IGetUserProfile.GetUserProfile(string userName)
        {
            // A null or empty name returns null instead of throwing, while an unknown name throws
            // below.
            if (string.IsNullOrEmpty(userName))
                return null;

            SEID user = SecurityFactory.GetUser(mOrgName).GetSEIDFromName(userName, false);
            if (user == null)
                throw new Exception(string.Format("The user '{0}' does not exist.", userName));

            List<ConfigEntry> result = UsersControl.GetUserProfile(mOrgId, user.Data);
            return JsonConfig.BuildJsonObject(result);
        }
    }
}
