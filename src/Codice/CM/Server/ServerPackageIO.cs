using System;
using System.IO;

using Codice.Utils;

namespace Codice.CM.Server
{
    /// <summary>
    /// Replication package files of a transaction, in the server's temp folder. A package that
    /// comes in (sent in chunks by SendBigPackage, then imported) and a package that goes out
    /// (written by PackageWriter for a fetch) have different files, so a server that is both ends
    /// of one transaction never overwrites one with the other.
    /// </summary>
    internal static class ServerPackageIO
    {
        internal static string GetPackageFile(Guid trId, bool bIncoming)
        {
            return Path.Combine(
                TempPath.GetTempPath(),
                string.Format("{0}{1}.pkg", trId.ToString("N"), bIncoming ? ".in" : ".out"));
        }

        /// <summary>
        /// Chunks may come in any order: each one is written at its offset.
        /// </summary>
        internal static void WritePackageBytes(Guid trId, long offset, byte[] data)
        {
            using (FileStream stream = new FileStream(
                GetPackageFile(trId, true), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                stream.Write(data, 0, data.Length);
            }
        }
    }
}
