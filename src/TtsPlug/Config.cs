namespace TtsPlug
{
    /// <summary>
    /// Settings read from JSON by ParseConfig: the task tracking system address and its account.
    /// </summary>
    public class Config
    {
        public string Url;
        public string User;
        public string Password;
    }
}
