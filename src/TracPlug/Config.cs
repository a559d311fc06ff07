namespace TracPlug
{
    /// <summary>
    /// Settings read from JSON by ParseConfig: the Trac address and the account the XML-RPC calls
    /// are made with.
    /// </summary>
    public class Config
    {
        public string Url;
        public string User;
        public string Password;
    }
}
