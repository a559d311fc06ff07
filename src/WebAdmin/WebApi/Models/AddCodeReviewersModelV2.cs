namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Each entry carries its own IsGroup flag. The array is null when the key is omitted.
    /// </summary>
    public class AddCodeReviewersModelV2
    {
        /// <summary>
        /// Email addresses of users whose feedback is required in code review
        /// </summary>
        public AddCodeReviewerModelV2[] Reviewers { get; set; }
    }
}
