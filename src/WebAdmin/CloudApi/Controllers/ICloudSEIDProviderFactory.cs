/*
 * Declares a factory that returns an ICloudSEIDProvider chosen by organization name.
 */
namespace WebAdmin.CloudApi.Controllers
{
    public interface ICloudSEIDProviderFactory
    {
        ICloudSEIDProvider GetAuthProvider(string organization);
    }
}
