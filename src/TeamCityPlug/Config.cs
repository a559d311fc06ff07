namespace TeamCityPlug
{
    /// <summary>
    /// Settings read from JSON by ParseConfig. The password may be a TeamCity access token.
    /// </summary>
    public class Config
    {
        public string Url;
        public string User;
        public string Password;
    }
}
