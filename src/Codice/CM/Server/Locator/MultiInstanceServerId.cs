/*
 * Keeps one instance GUID in the serverid.conf file under the server data path, where processes
 * sharing that folder read the same value. A locked read-or-create step fills the file the first
 * time. Organization 0 gets the instance id as is. Any other organization id is mixed by XOR into
 * the first four bytes of the instance id. ClearOrganization has nothing to drop, since the
 * per-organization ids are recomputed on each call.
 */
using System;
using System.IO;
using System.Text;
using Codice.Utils;

using Codice.Utils;

namespace Codice.CM.Server.Locator
{
    public class MultiInstanceServerId : ServerId.IProvider
    {
        Guid ServerId.IProvider.GetServerId(uint orgId)
        {
            Guid instanceId = GetInstanceId();

            if (orgId == 0)
                return instanceId;

            return BuildOrganizationServerId(instanceId, orgId);
        }

        void ServerId.IProvider.ClearOrganization(uint orgId)
        {
            // The server id is unique for all the organizations.
            // Nothing to do here.
        }

        /// <summary>
        /// The first successful call fixes the id, and later calls return it whatever path they
        /// pass.
        /// </summary>
        public Guid DoGetServerId(string filePath)
        {
            lock (mLock)
            {
                if (mbInitialized)
                    return mId;

                mId = GetOrCreateId(filePath);
                mbInitialized = true;
            }

            return mId;
        }

        public static Guid BuildOrganizationServerId(Guid instanceId, uint orgId)
        {
            // Modify instanceId by using a xor operater with orgId.
            // This ensures that two different incoming orgIds will never
            // end up with the same modified server id.
            byte[] bytes = instanceId.ToByteArray();
            // For orgId 0x00000102, byte 0 is XORed with 0x02, byte 1 with 0x01, and bytes 2 and 3
            // with 0x00.
            bytes[0] ^= (byte)orgId;
            bytes[1] ^= (byte)(orgId >> 8);
            bytes[2] ^= (byte)(orgId >> 16);
            bytes[3] ^= (byte)(orgId >> 24);
            return new Guid(bytes);
        }

        /// <summary>
        /// A fast check under the lock; DoGetServerId checks again under the same lock, so
        /// concurrent first calls still read the file only once.
        /// </summary>
        Guid GetInstanceId()
        {
            lock (mLock)
            {
                if (mbInitialized)
                    return mId;
            }

            return DoGetServerId(ShareFolder.Get().GetServerDataPath("serverid.conf"));
        }

        static Guid GetOrCreateId(string filePath)
        {
            // OpenOrCreate with FileShare.ReadWrite lets several processes open the file. The
            // FileMutex lock is held around the read-or-create step and is released in finally.
            using (var stream = new FileStream(
                filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                FileMutex.Lock(stream);
                try
                {
                    if (TryReadGuid(stream, out Guid id))
                        return id;

                    id = Guid.NewGuid();
                    WriteGuid(stream, id);
                    return id;
                }
                finally
                {
                    FileMutex.UnLock(stream);
                }
            }
        }

        static bool TryReadGuid(FileStream stream, out Guid id)
        {
            id = Guid.Empty;

            // An empty file has no id yet. Content that does not parse as a GUID also returns
            // false, so a new id is written over it.
            if (stream.Length == 0)
                return false;

            // The reader leaves the stream open so that WriteGuid can still use it afterwards.
            using (var reader = new StreamReader(stream, Encoding.UTF8, false, 128, true))
            {
                string content = reader.ReadToEnd();
                return Guid.TryParse(content, out id);
            }
        }

        static void WriteGuid(FileStream stream, Guid id)
        {
            // Reading left the position at the end, so it is moved back to overwrite from the
            // start.
            stream.Position = 0;

            using (var writer = new StreamWriter(stream, Encoding.UTF8, 128, true))
            {
                writer.Write(id.ToString());
                stream.SetLength(stream.Position);
            }
        }

        Guid mId;
        bool mbInitialized;
        object mLock = new object();
    }
}
