/*
 * Implements IDatabaseInfo by storing a version, a data string and, for the repositories file
 * only, a license in info files: one repositories info file per organization and one info file per
 * repository. Each method asks StorageFiles for the matching LockedStorageFile and hands it to
 * InfoFileSerializer, which either updates one field or reads the whole InfoData. Reads for a
 * single repository go through GetExistingRepositoryInfoData, which writes a default file the
 * first time one is missing. The only state is the StorageFiles reference set in the constructor.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    public class DatabaseInfo : IDatabaseInfo
    {
        public DatabaseInfo(StorageFiles storageFiles)
        {
            mStorageFiles = storageFiles;
        }

        void IDatabaseInfo.SetRepositoriesDatabaseVersion(uint orgId, int version)
        {
            InfoFileSerializer.UpdateVersion(version, mStorageFiles.GetRepositoriesInfoFile(orgId));
        }

        void IDatabaseInfo.SetRepositoryDatabaseVersion(uint orgId, RepId repId, int version)
        {
            InfoFileSerializer.UpdateVersion(version, mStorageFiles.GetRepositoryInfoFile(orgId, repId));
        }

        void IDatabaseInfo.SaveRepositoriesDatabaseInfoData(uint orgId, string data)
        {
            // A null data string is stored as an empty string, so the repositories file never
            // receives null through this method.
            if (data == null)
                data = "";
            
            InfoFileSerializer.UpdateData(data, mStorageFiles.GetRepositoriesInfoFile(orgId));
        }

        void IDatabaseInfo.SaveRepositoryDatabaseInfoData(uint orgId, RepId repId, string data)
        {
            InfoFileSerializer.UpdateData(data, mStorageFiles.GetRepositoryInfoFile(orgId, repId));
        }

        int IDatabaseInfo.GetRepositoriesDatabaseVersion(uint orgId)
        {
            // Reads the file directly, without the default creation that repository reads get.
            return InfoFileSerializer.Read(mStorageFiles.GetRepositoriesInfoFile(orgId)).DbVersion;
        }

        int IDatabaseInfo.GetRepositoryDatabaseVersion(uint orgId, RepId repId)
        {
            // The first read of a repository with no written info file creates that file as a side
            // effect.
            return GetExistingRepositoryInfoData(orgId, repId).DbVersion;
        }

        string IDatabaseInfo.GetRepositoriesDatabaseInfoData(uint orgId)
        {
            return InfoFileSerializer.Read(mStorageFiles.GetRepositoriesInfoFile(orgId)).Data;
        }

        string IDatabaseInfo.GetRepositoryDatabaseInfoData(uint orgId, RepId repId)
        {
            return GetExistingRepositoryInfoData(orgId, repId).Data;
        }

        string IDatabaseInfo.GetLicenseFromRepositories(uint orgId)
        {
            return InfoFileSerializer.Read(mStorageFiles.GetRepositoriesInfoFile(orgId)).License;
        }

        void IDatabaseInfo.SaveLicenseToRepositories(uint orgId, string licensedata)
        {
            InfoFileSerializer.UpdateLicense(licensedata, mStorageFiles.GetRepositoriesInfoFile(orgId));
        }

        private InfoData GetExistingRepositoryInfoData(uint orgId, RepId repId)
        {
            LockedStorageFile infoStorageFile = mStorageFiles.GetRepositoryInfoFile(orgId, repId);

            // Returns the stored data when the file has already been written.
            if (InfoFileSerializer.IsInfoWritten(infoStorageFile))
                return InfoFileSerializer.Read(infoStorageFile);

            // Otherwise writes a new InfoData built with 2 and returns that same object, so the
            // next call reads it back from the file.
            InfoData infoData = new InfoData(2);
            InfoFileSerializer.Write(infoData, infoStorageFile);

            return infoData;
        }

        readonly StorageFiles mStorageFiles;
    }
}
