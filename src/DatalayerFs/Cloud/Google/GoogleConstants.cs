using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;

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

        /// <summary>
        /// The jet.conf cloudbaseuri when set, the storage host otherwise.
        /// </summary>
        internal static string GetApiBaseUri(string cloudBaseUri)
        {
            return string.IsNullOrEmpty(cloudBaseUri) ? GOOGLE_API_BASE_URI : cloudBaseUri;
        }

        /// <summary>
        /// A storage client whose JSON API is under cloudBaseUri when set (its uploads and
        /// downloads go to the same host).
        /// </summary>
        internal static StorageClient BuildStorageClient(GoogleCredential credential, string cloudBaseUri)
        {
            return new StorageClientBuilder
            {
                Credential = credential,
                BaseUri = string.IsNullOrEmpty(cloudBaseUri) ? null : cloudBaseUri + "storage/v1/"
            }.Build();
        }
    }
}
