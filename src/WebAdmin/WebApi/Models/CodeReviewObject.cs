namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// To be reviewed object
    /// </summary>
    public class CodeReviewObject
    {
        /// <summary>
        /// This has no StringEnumConverter attribute, unlike the status fields, so its form follows
        /// the serializer settings.
        /// </summary>
        public CodeReviewTargetTypeEnum Type { get; set; }

        public long TargetId { get; set; }

        public string Spec { get; set; }
    }
}
