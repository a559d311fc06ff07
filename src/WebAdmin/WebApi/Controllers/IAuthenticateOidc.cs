/*
 * Handles OpenID Connect login: checks provider names and Guid states, exchanges a state and code
 * for a string, and invalidates states.
 */
#nullable enable

using System;

namespace WebAdmin.WebApi.Controllers
{
    public interface IAuthenticateOidc
    {
        bool IsValidProvider(string oidcProviderName);
        bool IsValidState(Guid state);
        string Authenticate(Guid state, string code);
        void InvalidateState(Guid state);
    }
}
