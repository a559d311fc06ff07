/*
 * Defines the code review filter choices, implicitly numbered 0 to 3 in declaration order.
 */
namespace WebAdmin.WebApi.Models
{
    public enum CodeReviewFilter
    {
        All,
        AssignedToMe,
        CreatedByMe,
        AllPending,
    }
}
