/*
 * Reads access tokens within an organization id: a user's list, the whole list, or a single token
 * found by owner and Guid.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IAccessTokenQuery
    {
        List<AccessTokenInfo> GetAccessTokensForUser(uint orgId, SEID user);
        List<AccessTokenInfo> GetAllAccessTokens(uint orgId);
        AccessTokenInfo GetAccessToken(uint orgId, SEID owner, Guid tokenId);
    }
}
