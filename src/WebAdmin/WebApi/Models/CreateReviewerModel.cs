/*
 * Reviewer entry for review creation, where IsGroup marks the address as a group.
 */
namespace WebAdmin.WebApi.Models
{
    public record CreateReviewerModel(string Reviewer, bool? IsGroup);
}
