/*
 * Immutable result of a validated token: organization, numeric user id, SEID string and, when the
 * token carried an exp claim, the time left, never less than one minute.
 */
using System;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public class UserToken
    {
        public readonly string OrganizationName;
        public readonly string Seid;
        public readonly int UserId;

        public readonly TimeSpan? AccessExpiration;

        public UserToken(
            string orgName,
            int userId,
            string seid,
            TimeSpan? accessExpiration)
        {
            OrganizationName = orgName;
            UserId = userId;
            Seid = seid;
            AccessExpiration = accessExpiration;
        }
    }
}
