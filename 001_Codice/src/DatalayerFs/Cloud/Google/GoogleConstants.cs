namespace DatalayerFs.Cloud.Google
{
    /// <summary>
    /// Storage endpoint root and OAuth scopes for Google credentials.
    /// </summary>
    internal static class GoogleConstants
    {
        internal const string GOOGLE_API_BASE_URI = "https://storage.googleapis.com/";

        internal static readonly string[] GoogleDefaultScopes
            = ["https://www.googleapis.com/auth/cloud-platform", "https://www.googleapis.com/auth/pubsub"];
    }
}
