namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// A free-text, password or yes/no field of a configuration form.
    /// </summary>
    public class Input
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public InputType InputType { get; set; }
        public string Value { get; set; }
    }
}
