namespace JenkinsPlug
{
    /// <summary>
    /// Settings read from JSON by ParseConfig. The password may be a Jenkins API token.
    /// </summary>
    public class Config
    {
        public string Url;
        public string User;
        public string Password;
    }
}
