using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Access to a cloud storage data folder through a shared access signature.
    /// </summary>
    [Serializable]
    public class CloudStorageSasConfiguration
    {
        public string SharedAccessSignature;
        public string DataFolderUrl;
        public bool IsEncrytionNeeded;
    }
}
