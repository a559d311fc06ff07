/*
 * Defines small cloneable key objects: the repository server, a repository, an object within a
 * repository, a path on a branch, a trigger, and two replicated variants. Four of the seven types
 * override Equals and GetHashCode, so two keys built from the same identifiers compare equal and
 * hash alike in dictionaries and sets. Clone always builds a fresh instance from the same field
 * values. SOTPath, SOTReplicatedRepository and SOTReplicatedRepObject keep reference equality.
 */
namespace Codice.CM.Server
{
    using System;

    using Codice.CM.Common;

    [Serializable]
    public abstract class SOT : ICloneable
    {
        public abstract object Clone();
    }

    [Serializable]
    public class SOTRepositoryServer : SOT
    {
        /// <summary>
        /// The type carries no data, so every SOTRepositoryServer equals every other one.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is SOTRepositoryServer)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Hashing the type object gives all instances one shared hash, which matches the
            // all-equal rule in Equals.
            return typeof(SOTRepositoryServer).GetHashCode();
        }

        public override object Clone()
        {
            return new SOTRepositoryServer();
        }
    }

    [Serializable]
    public class SOTRepository : SOT
    {
        public SOTRepository(RepId repId)
        {
            RepId = repId;
        }

        public override bool Equals(object obj)
        {
            // Equal only to another SOTRepository whose RepId is equal. The hash follows RepId, so
            // equal keys hash alike.
            return obj is SOTRepository &&
                RepId.Equals(((SOTRepository)obj).RepId);
        }

        public override int GetHashCode()
        {
            return RepId.GetHashCode();
        }

        public override object Clone()
        {
            return new SOTRepository(RepId);
        }

        public RepId RepId;
    }

    [Serializable]
    public class SOTRepObject : SOT
    {
        public SOTRepObject(RepId repId, Int64 objId)
        {
            ObjId = objId;
            RepId = repId;
        }

        /// <summary>
        /// Builds exactly the same key as the constructor, with no extra state.
        /// </summary>
        public static SOTRepObject CreateAclCreatorSOT(RepId repId, Int64 objId)
        {
            return new SOTRepObject(repId, objId);
        }

        public override bool Equals(object obj)
        {
            if (obj is SOTRepObject)
            {
                SOTRepObject sot = (SOTRepObject)obj;
                // Both the object id and the repository must match. An object id alone is not
                // unique across repositories.
                return ObjId == sot.ObjId && RepId.Equals(sot.RepId);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashing only ObjId stays consistent with Equals, because equal keys share ObjId.
            // Keys with the same ObjId in different repositories only collide.
            return ObjId.GetHashCode();
        }

        public override object Clone()
        {
            return new SOTRepObject(RepId, ObjId);
        }

        public Int64 ObjId;
        public RepId RepId;
    }


    /// <summary>
    /// Without Equals or GetHashCode overrides, two SOTPath instances with the same repository,
    /// path and branch are distinct keys.
    /// </summary>
    public class SOTPath : SOT
    {
        public SOTPath(
            RepId repId, string path, long brId)
        {
            mRepId = repId;
            mPath = path;
            mBrId = brId;
        }

        public RepId RepId { get { return mRepId; } }
        public string Path { get { return mPath; } }
        public long BrId { get { return mBrId; } }

        public override object Clone()
        {
            return new SOTPath(mRepId, mPath, mBrId);
        }

        RepId mRepId;
        string mPath;
        long mBrId;
    }

    [Serializable]
    public class SOTTrigger : SOT
    {
        public SOTTrigger(Int64 id)
        {
            ObjId = id;
        }

        public override bool Equals(object obj)
        {
            // Triggers are keyed by id alone, with no repository involved.
            return obj is SOTTrigger &&
                ObjId.Equals(((SOTTrigger)obj).ObjId);
        }

        public override int GetHashCode()
        {
            return ObjId.GetHashCode();
        }

        public override object Clone()
        {
            return new SOTTrigger(ObjId);
        }

        public readonly Int64 ObjId;
    }

    [Serializable]
    public class SOTReplicatedRepository : SOT
    {
        public override object Clone()
        {
            return new SOTReplicatedRepository();
        }
    }

    [Serializable]
    public class SOTReplicatedRepObject : SOT
    {
        public SOTReplicatedRepObject(Int64 objid)
        {
            ObjId = objid;
        }

        public override object Clone()
        {
            return new SOTReplicatedRepObject(ObjId);
        }

        public Int64 ObjId;
    }
}
