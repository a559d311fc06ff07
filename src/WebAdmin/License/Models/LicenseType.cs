/*
 * Lists license kinds, perpetual or subscription; Perpetual is the default value 0.
 */
namespace WebAdmin.License.Models
{
    public enum LicenseType
    {
        Perpetual,
        Subscription
    }
}
