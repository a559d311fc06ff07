/*
 * Groups the user and connection API key stores, both built over the same base path.
 */
namespace WebAdmin.WebApi.Controllers.Authentication.Storage.ApiKeys
{
    public class ApiKeyStorage
    {
        public readonly UserApiKeyStorage User;
        public readonly ConnApiKeyStorage Conn;

        public ApiKeyStorage(string basePath)
        {
            User = new UserApiKeyStorage(basePath);
            Conn = new ConnApiKeyStorage(basePath);
        }
    }
}
