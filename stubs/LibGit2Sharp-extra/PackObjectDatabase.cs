// Stands in for the ObjectDatabase(packPath) constructor of the LibGit2Sharp build the code was
// written against, which the served LibGit2Sharp package does not have: an object database over
// one pack file and its index, disposed once read. It places the pack in a temporary bare
// repository of the served package and reads the objects through it.
using System;
using System.Collections.Generic;
using System.IO;

namespace LibGit2Sharp
{
    public class PackObjectDatabase : ObjectDatabase, IDisposable
    {
        /// <summary>
        /// packPath is the .idx path or the pack path without extension.
        /// </summary>
        public PackObjectDatabase(string packPath)
        {
            string basePath = packPath.EndsWith(".idx") ?
                packPath.Substring(0, packPath.Length - ".idx".Length) : packPath;

            mRepositoryPath = Path.Combine(
                Path.GetTempPath(), "gitpackdb-" + Guid.NewGuid().ToString("N"));

            Repository.Init(mRepositoryPath, true);

            string packFolder = Path.Combine(mRepositoryPath, "objects", "pack");
            Directory.CreateDirectory(packFolder);

            string name = "pack-" + Path.GetFileName(basePath).Replace("pack-", string.Empty);
            File.Copy(basePath + ".pack", Path.Combine(packFolder, name + ".pack"));
            File.Copy(basePath + ".idx", Path.Combine(packFolder, name + ".idx"));

            mRepository = new Repository(mRepositoryPath);
        }

        public Repository Repository { get { return mRepository; } }

        public override bool Contains(ObjectId objectId)
        {
            return mRepository.ObjectDatabase.Contains(objectId);
        }

        public override IEnumerator<GitObject> GetEnumerator()
        {
            return mRepository.ObjectDatabase.GetEnumerator();
        }

        public void Dispose()
        {
            if (mRepository == null)
                return;

            mRepository.Dispose();
            mRepository = null;

            try
            {
                Directory.Delete(mRepositoryPath, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        Repository mRepository;
        readonly string mRepositoryPath;
    }
}
