namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// A field whose value is picked from ValueNames; DisplayNames holds the text shown for each
    /// value, in the same order. SelectedIndex is -1 when no value is picked.
    /// </summary>
    public class Combobox
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string[] ValueNames { get; set; }
        public string[] DisplayNames { get; set; }
        public int SelectedIndex { get; set; }
    }
}
