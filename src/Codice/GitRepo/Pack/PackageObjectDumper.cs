using System;
using System.Collections.Generic;
using System.IO;

using LibGit2Sharp;

namespace Codice.GitRepo.Pack
{
    /// <summary>
    /// Stores every object of a pushed pack in the objects folder, one file per object under
    /// "xx/yyyy..." (the first two characters of its sha, then the rest). Each file holds the
    /// '&lt;type&gt; &lt;size&gt;\0' header followed by the object data as compressed in the pack,
    /// which is what GitPackBuilder reads back to serve the object to a git client.
    /// </summary>
    internal static class PackageObjectDumper
    {
        internal static void Dump(string idxPath, string objectsFolder)
        {
            string packPath = idxPath.EndsWith(".idx") ?
                idxPath.Substring(0, idxPath.Length - ".idx".Length) : idxPath;

            List<GitPackObject> objects = GitPackReader.ReadObjectsTable(packPath);

            byte[] buffer = new byte[8192];

            using (FileStream pack = new FileStream(packPath + ".pack", FileMode.Open, FileAccess.Read))
            {
                foreach (GitPackObject packObject in objects)
                {
                    string objectPath = Path.Combine(
                        objectsFolder,
                        Path.Combine(packObject.Sha.Substring(0, 2), packObject.Sha.Substring(2)));

                    // An object already stored, pushed before, has the same content.
                    if (File.Exists(objectPath))
                        continue;

                    Directory.CreateDirectory(Path.GetDirectoryName(objectPath));

                    string tmpPath = objectPath + ".tmp";
                    using (FileStream output = new FileStream(tmpPath, FileMode.Create, FileAccess.Write))
                    {
                        byte[] header = System.Text.Encoding.ASCII.GetBytes(string.Format(
                            "{0} {1}\0", GetTypeName(packObject.Type), packObject.Length));
                        output.Write(header, 0, header.Length);

                        pack.Position = packObject.PackDataOffset;
                        long pending = packObject.PackDataLength;
                        while (pending > 0)
                        {
                            int read = pack.Read(buffer, 0, (int)Math.Min(buffer.Length, pending));
                            if (read <= 0)
                                throw new EndOfStreamException(string.Format(
                                    "The pack '{0}' ends inside the object {1}", packPath, packObject.Sha));

                            output.Write(buffer, 0, read);
                            pending -= read;
                        }
                    }

                    File.Move(tmpPath, objectPath, true);
                }
            }
        }

        static string GetTypeName(GitObjectType type)
        {
            switch (type)
            {
                case GitObjectType.Commit:
                    return "commit";
                case GitObjectType.Tree:
                    return "tree";
                case GitObjectType.Blob:
                    return "blob";
                case GitObjectType.Tag:
                    return "tag";
                default:
                    throw new NotSupportedException(string.Format(
                        "git type '{0}' is not supported", type));
            }
        }
    }
}
