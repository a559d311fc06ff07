/*
 * Builds the folder tree of the key-value storage. Each organization's root holds a namespaces
 * folder with the namespaces, names and object id files, plus one ns_ subfolder per namespace
 * holding its values, keys index and value id files and its blobs folder. Every getter composes
 * its path with Path.Combine, starting from GetOrganizationBasePath, so changing that method moves
 * all of an organization's files at once.
 */
using System.IO;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// Maps organizations and namespaces to the paths of their files under the base folder. Only
    /// builds strings. Organization 0 lives directly in the base folder, as in the main storage.
    /// </summary>
    public class StorageFilePaths
    {
        /// <summary>
        /// Prefixes get the decimal id appended with no padding: organization 12 gives "org_12" and
        /// namespace 7 gives "ns_7".
        /// </summary>
        const string ORG_STORAGE_NAME = "org_";
        const string NAMESPACES_STORAGE_NAME = "namespaces";
        const string NAMESPACE_STORAGE_NAME = "ns_";
        const string BLOBS_STORAGE_NAME = "blobs";

        const string NAMESPACES_FILE = "namespaces.dat";
        const string NAMES_FILE = "names.dat";
        const string OBJECT_ID_FILE = "objid.dat";
        const string VALUES_FILE = "values.dat";
        const string KEYS_INDEX_FILE = "keys.idx";
        const string VALUE_ID_FILE = "valueid.dat";

        /// <summary>
        /// The base path is stored as given and is not checked or normalized; every returned path
        /// starts with it.
        /// </summary>
        public StorageFilePaths(string basePath)
        {
            mBasePath = basePath;
        }

        public string GetBaseDirectory()
        {
            return mBasePath;
        }

        internal string GetNamespacesDirectory(uint orgId)
        {
            return Path.Combine(GetOrganizationBasePath(orgId), NAMESPACES_STORAGE_NAME);
        }

        internal string GetNamespacesFile(uint orgId)
        {
            return Path.Combine(GetNamespacesDirectory(orgId), NAMESPACES_FILE);
        }

        internal string GetNamespaceNamesFile(uint orgId)
        {
            return Path.Combine(GetNamespacesDirectory(orgId), NAMES_FILE);
        }

        /// <summary>
        /// Always the organization 0 folder, so one counter serves every organization.
        /// </summary>
        internal string GetNamespacesObjectIdFile()
        {
            return Path.Combine(GetNamespacesDirectory(0), OBJECT_ID_FILE);
        }

        /// <summary>
        /// Example: with base B, orgId 3 and namespaceId 7 give B/org_3/namespaces/ns_7, while
        /// orgId 0 with namespaceId 7 gives B/namespaces/ns_7.
        /// </summary>
        internal string GetNamespaceDirectory(uint orgId, uint namespaceId)
        {
            return Path.Combine(
                GetNamespacesDirectory(orgId), NAMESPACE_STORAGE_NAME + namespaceId.ToString());
        }

        internal string GetNamespaceValuesFile(uint orgId, uint namespaceId)
        {
            return Path.Combine(GetNamespaceDirectory(orgId, namespaceId), VALUES_FILE);
        }

        internal string GetNamespaceKeysIndexFile(uint orgId, uint namespaceId)
        {
            return Path.Combine(GetNamespaceDirectory(orgId, namespaceId), KEYS_INDEX_FILE);
        }

        internal string GetNamespaceValueIdFile(uint orgId, uint namespaceId)
        {
            return Path.Combine(GetNamespaceDirectory(orgId, namespaceId), VALUE_ID_FILE);
        }

        internal string GetNamespaceBlobsFolder(uint orgId, uint namespaceId)
        {
            return Path.Combine(GetNamespaceDirectory(orgId, namespaceId), BLOBS_STORAGE_NAME);
        }

        /// <summary>
        /// Only organization 0 skips the org_ folder, so its namespaces folder sits directly in the
        /// base folder.
        /// </summary>
        string GetOrganizationBasePath(uint orgId)
        {
            if (orgId == 0)
                return mBasePath;

            return Path.Combine(mBasePath, ORG_STORAGE_NAME + orgId.ToString());
        }

        readonly string mBasePath;
    }
}
