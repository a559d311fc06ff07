using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Reads the profile of a user of the organization, as JSON.
    /// </summary>
    public interface IGetUserProfile
    {
        JObject GetUserProfile(string userName);
    }
}
