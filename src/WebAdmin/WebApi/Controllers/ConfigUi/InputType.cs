namespace WebAdmin.WebApi.Controllers.ConfigUi
{
    /// <summary>
    /// How an input field is shown. A BOOL input holds "yes" or "no".
    /// </summary>
    public enum InputType
    {
        STRING,
        PASSWORD,
        BOOL
    }
}
