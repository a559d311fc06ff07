/*
 * Lists audit levels Level0 to Level4, backed by the integers 0 to 4.
 */
namespace WebAdmin.Configuration.Models
{
    public enum AuditLevel
    {
        Level0,
        Level1,
        Level2,
        Level3,
        Level4,
    }
}
