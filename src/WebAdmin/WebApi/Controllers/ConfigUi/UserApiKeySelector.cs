namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// Picks one of the user API keys. The first value is empty: no key picked.
    /// </summary>
    public class UserApiKeySelector
    {
        public Combobox Combobox { get; set; }
    }
}
