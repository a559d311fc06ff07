/*
 * Stores, for each commit, its list of object ids in one binary file named after the commit SHA,
 * inside a "commit-objects-index" folder under the base path, and reads that list back. Each file
 * holds a 32-bit count followed by that many raw 20-byte ids. Both save overloads write the same
 * layout, one from ObjectId values and one from SHA strings, so ReadCommitObjects can read the
 * output of either.
 */
using System.Collections.Generic;
using System.IO;

using LibGit2Sharp;

using Codice.Client.BaseCommands.Sync.Storage;

namespace Codice.GitRepo
{
    internal class CommitObjectsStorage
    {
        internal CommitObjectsStorage(string storageBasePath)
        {
            // Creating the folder here lets the save methods open files in it without checking
            // first.
            mFolderPath = Path.Combine(storageBasePath, FOLDER_NAME);

            if (!Directory.Exists(mFolderPath))
                Directory.CreateDirectory(mFolderPath);
        }

        internal void SaveCommitObjects(
            string commitSha,
            List<ObjectId> objects)
        {
            // FileMode.Create overwrites any earlier file for the same commit, so the last save
            // wins.
            using (FileStream stream = new FileStream(
                GetCommitPath(commitSha), FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // Example: three objects give 4 + 3 × 20 = 64 bytes on disk.
                    writer.Write(objects.Count);

                    foreach (ObjectId objectId in objects)
                        writer.Write(objectId.RawId, 0, GIT_SHA_LENGTH);
                }
            }
        }

        internal void SaveCommitObjects(
            string commitSha,
            List<string> objects)
        {
            using (FileStream stream = new FileStream(
                GetCommitPath(commitSha), FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(objects.Count);

                    // One buffer serves every SHA because its bytes are written out before the
                    // next conversion fills it again.
                    byte[] shaBytes = new byte[GIT_SHA_LENGTH];
                    foreach (string objectSha in objects)
                    {
                        ShaConverter.GetBytes(objectSha, shaBytes);

                        writer.Write(shaBytes, 0, GIT_SHA_LENGTH);
                    }
                }
            }
        }

        internal List<ObjectId> ReadCommitObjects(string commitSha)
        {
            List<ObjectId> results = new List<ObjectId>();

            using (FileStream stream = new FileStream(
                GetCommitPath(commitSha),
                FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // The count written first bounds the loop; if no file exists for the commit,
                    // the FileStream constructor throws FileNotFoundException.
                    int objectsCount = reader.ReadInt32();

                    for (int i = 0; i < objectsCount; i++)
                    {
                        byte[] shaBytes = new byte[GIT_SHA_LENGTH];
                        reader.Read(shaBytes, 0, GIT_SHA_LENGTH);

                        results.Add(new ObjectId(shaBytes));
                    }
                }
            }

            return results;
        }

        string GetCommitPath(string commitSha)
        {
            return Path.Combine(mFolderPath, commitSha);
        }

        string mFolderPath;
        const int GIT_SHA_LENGTH = 20;

        const string FOLDER_NAME = "commit-objects-index";
    }
}
