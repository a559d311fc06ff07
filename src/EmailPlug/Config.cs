namespace EmailPlug
{
    /// <summary>
    /// SMTP settings read from JSON by ParseConfig. User and password are optional: without them
    /// the server is used without authentication.
    /// </summary>
    public class Config
    {
        public string SmtpServer;
        public int Port = 25;
        public bool EnableSsl;
        public string Sender;
        public string User;
        public string Password;
    }
}
