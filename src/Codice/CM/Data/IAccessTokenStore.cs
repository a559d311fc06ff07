/*
 * Write side for access tokens per organization: save, set a last-use date, and delete by Guid
 * with or without an owner, where each delete returns a bool.
 */
using System;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IAccessTokenStore
    {
        void SaveAccessToken(uint orgId, AccessTokenInfo accessTokenInfo);
        void UpdateAccessTokenLastUseDate(uint orgId, Guid tokenId, DateTime lastUseDate);
        bool DeleteAccessTokenForUser(uint orgId, SEID owner, Guid tokenId);
        bool DeleteAccessToken(uint orgId, Guid tokenId);
    }
}
