/*
 * Two edit-lock actions: delete the lock or release it.
 */
namespace WebAdmin.WebApi.Models
{
    public enum EditLockTypeModel
    {
        Delete,
        Release,
    }
}
