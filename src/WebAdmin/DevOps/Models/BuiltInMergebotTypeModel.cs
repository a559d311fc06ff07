/*
 * Plain data holder for a built-in mergebot type, with its name, display name and description.
 */
namespace WebAdmin.DevOps.Models
{
    public class BuiltInMergebotTypeModel
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}
