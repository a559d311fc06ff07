namespace Codice.Client.BaseCommands.Sync
{
    public class Repository
    {
        public string Name { get { return mName; } }
        public string Url { get { return mUrl; } }

        public Repository(string url)
        {
            mUrl = url;
            mName = GetUrlWithoutProtocol(url);
        }

        /// <summary>
        /// As a result, two URLs that differ only in scheme count as the same repository.
        /// </summary>
        public override bool Equals(object obj)
        {
            Repository repository = (obj as Repository);
            if (repository == null)
                return false;

            return mName.Equals(repository.mName);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        string GetUrlWithoutProtocol(string url)
        {
            int iProtocolSeparatorIndex = url.IndexOf(PROTOCOL_SEPARATOR);
            if (iProtocolSeparatorIndex == -1)
                return url;

            return url.Substring(iProtocolSeparatorIndex +
                PROTOCOL_SEPARATOR.Length);
        }

        const string PROTOCOL_SEPARATOR = "://";

        string mUrl;
        string mName;
    }
}
