/*
 * Maps the Jet storage configuration file to and from the form model through FsConfParser, passing
 * the default Jet storage directory to the parser on every read.
 */
using DatalayerFs;
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Storage
{
    public static class StorageConfiguration
    {
        static string GetDefaultJetBasePath()
        {
            return DefaultJetStorageDirectoryPath.Get();
        }

        public static class Jet
        {
            public static JetConfigurationModel Load(string jetConfFile)
            {
                FsConf fsConf = FsConfParser.ParseFile(
                    jetConfFile,
                    GetDefaultJetBasePath());

                // Blob size is held in bytes in the file and in gigabytes in the model.
                return new JetConfigurationModel
                {
                    BasePath = fsConf.BasePath,
                    BlobMaxSize = FsConfParser.BytesToGigabytes(fsConf.BlobDataFileMaxSize),
                    MaxCachedTrees = fsConf.MaxCachedTrees,
                    UseOrganizations = fsConf.UseOrganizations
                };
            }

            public static void Save(JetConfigurationModel model, string jetConfFile)
            {
                // The file is parsed again before writing, so settings the form does not edit,
                // such as UseOrganizations, keep their stored values.
                FsConf fsConf = FsConfParser.ParseFile(
                    jetConfFile,
                    GetDefaultJetBasePath());

                // Surrounding whitespace is removed from the path; null stays null.
                fsConf.BasePath = TrimString.Trim(model.BasePath);
                fsConf.BlobDataFileMaxSize = FsConfParser.GigabytesToBytes(model.BlobMaxSize);
                fsConf.MaxCachedTrees = model.MaxCachedTrees;

                FsConfParser.WriteFile(jetConfFile, fsConf);
            }
        }

        internal static class TrimString
        {
            internal static string Trim(string value)
            {
                if (value == null)
                    return null;

                return value.Trim();
            }
        }
    }
}
