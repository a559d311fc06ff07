/*
 * Turns web tokens into SEIDs for internal management calls. Access, download and upload tokens
 * are checked by the ITokenValidator and converted by BuildSeidFromUserToken; a rejected token
 * yields null. Refresh accepts a refresh token only if it validates and its id is still stored. It
 * then re-checks the stored user's password through IAuthenticatePlasticUser and issues a new
 * access token. A failed password check deletes all of that user's refresh tokens.
 */
using System;

using Codice.CM.Common;

using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Authentication.Storage;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal static class AuthenticateRequestFromTokens
    {
        internal static SEID Authenticate(
            string accessToken,
            string orgName,
            ITokenValidator tokenValidator,
            string secretKey,
            PlasticMethodCall methodCall)
        {
            UserToken userToken = tokenValidator.ValidateAccessToken(
                accessToken, orgName, secretKey, methodCall);

            return BuildSeidFromUserToken(userToken);
        }

        internal static SEID AuthenticateDownload(
            string token,
            string orgName,
            string repoName,
            string contentId,
            ITokenValidator tokenValidator,
            string secretKey,
            PlasticMethodCall methodCall)
        {
            UserToken userToken = tokenValidator.ValidateDownloadToken(
                token, orgName, repoName, contentId, secretKey, methodCall);

            return BuildSeidFromUserToken(userToken);
        }

        internal static SEID AuthenticateUpload(
            string token,
            string orgName,
            string repoName,
            string contentId,
            ITokenValidator tokenValidator,
            string secretKey,
            PlasticMethodCall methodCall)
        {
            UserToken userToken = tokenValidator.ValidateUploadToken(
                token, orgName, repoName, contentId, secretKey, methodCall);

            return BuildSeidFromUserToken(userToken);
        }

        internal static string Refresh(
            string refreshToken,
            string orgName,
            ITokenValidator tokenValidator,
            ITokenBuilder tokenBuilder,
            IAuthenticatePlasticUser authPlasticUser,
            RefreshTokenStorage refreshTokenStorage,
            StoreAuthenticatedUser storeAuthenticatedUser,
            string secretKey,
            PlasticMethodCall methodCall)
        {
            UserToken userToken = tokenValidator.ValidateRefreshToken(
                refreshToken, orgName,
                secretKey, methodCall, out Guid refreshTokenGuid);

            // A refresh token that fails validation stops the refresh with null.
            if (userToken == null)
                return null;

            // The token's jti Guid must still exist in storage; a removed token is rejected even
            // when its signature is valid.
            if (!refreshTokenStorage.ExistToken(refreshTokenGuid))
                return null;

            StoreAuthenticatedUser.Data dbData =
                storeAuthenticatedUser.GetUserById(userToken.UserId);

            // The user id from the token must still map to a stored user.
            if (dbData == null)
                return null;

            // The stored plain password is validated again, so a password changed since login
            // makes the refresh fail.
            if (!authPlasticUser.IsValidUserPassword(
                    userToken.OrganizationName,
                    dbData.Name,
                    dbData.PlainPassword,
                    methodCall, out _))
            {
                // A failed credential check revokes every refresh token of the user, not only the
                // one presented.
                refreshTokenStorage.RemoveUserTokens(userToken.UserId);
                return null;
            }

            // The new access token keeps the organization, user id and SEID string from the
            // refresh token.
            return tokenBuilder.BuildAccessToken(
                userToken.OrganizationName,
                userToken.UserId,
                userToken.Seid,
                secretKey);
        }

        static SEID BuildSeidFromUserToken(UserToken userToken)
        {
            // A null UserToken from the validator passes through as a null SEID.
            if (userToken == null)
                return null;

            // The SEID lifetime follows the token's remaining time. When the token had no usable
            // exp claim, it falls back to five minutes.
            return SecurityManager.SecurityFactory.CreateTokenForInternalManagementCall(
                userToken.Seid,
                userToken.OrganizationName,
                userToken.AccessExpiration ?? TimeSpan.FromMinutes(5));
        }
    }
}
