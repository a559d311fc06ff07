namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// Picks one of the configured plugs of a type. The first value is empty: no plug picked.
    /// </summary>
    public class PlugSelector
    {
        public string PlugType { get; set; }
        public Combobox Combobox { get; set; }
    }
}
