/*
 * Positional record carrying a new review's title, description, reviewer list and target object.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Models
{
    public record CreateCodeReviewModelV2(string Title, string Description, IReadOnlyList<CreateReviewerModel> Reviewers, CreateCodeReviewObjectModel Object);
}
