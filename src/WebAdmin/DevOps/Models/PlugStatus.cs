/*
 * Lists plug connection states; Connected is the default value 0.
 */
namespace WebAdmin.DevOps.Models
{
    public enum PlugStatus
    {
        Connected,
        NotConnected
    }
}
