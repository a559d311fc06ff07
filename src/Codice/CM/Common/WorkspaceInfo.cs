/*
 * Describes a workspace by name, client path, GUID and kind. Equality and hashing use only the
 * GUID, so two instances with the same Id but different names or paths are equal.
 */
using System;

namespace Codice.CM.Common
{
    public class WorkspaceInfo
    {
        public readonly Guid Id;
        public readonly WorkspaceType Type;
        public string Name;
        public string ClientPath;

        /// <summary>
        /// Standard workspaces have no flag and are the case where all three are false.
        /// </summary>
        public bool IsDynamic { get { return Type == WorkspaceType.Dynamic; } }
        public bool IsCloudDrive { get { return Type == WorkspaceType.CloudDrive; } }
        public bool IsTemporary { get { return Type == WorkspaceType.Temporary; } }

        public enum WorkspaceType
        {
            Standard,
            Dynamic,
            Temporary,
            CloudDrive
        }

        public WorkspaceInfo(string name, string path, Guid guid, WorkspaceType type)
        {
            Name = name;
            ClientPath = path;
            Id = guid;
            Type = type;
        }

        /// <summary>
        /// Null or non-WorkspaceInfo arguments give false; Name, ClientPath and Type take no part
        /// in the comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is WorkspaceInfo))
            {
                return false;
            }

            WorkspaceInfo ws = (WorkspaceInfo)obj;
            return ws.Id == Id;
        }

        public override int GetHashCode()
        {
            // Hashes the same field Equals compares, keeping equal instances in the same bucket.
            return Id.GetHashCode();
        }
    }
}
