/*
 * Returns null as the SEID provider for every organization name.
 */
namespace WebAdmin.CloudApi.Controllers
{
    public class DefaultCloudSEIDProviderFactory : ICloudSEIDProviderFactory
    {
        ICloudSEIDProvider ICloudSEIDProviderFactory.GetAuthProvider(string organization)
        {
            return null;
        }
    }
}
