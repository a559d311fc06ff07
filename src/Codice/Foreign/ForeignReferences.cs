/*
 * Plain holders for named references. ForeignReference pairs a name with a revision,
 * TagObjectReference adds a separate object id, and ForeignReferences groups the tag and head
 * lists, which stay null until assigned.
 */
using System.Collections.Generic;

namespace Codice.Foreign
{
    public class ForeignReference
    {
        public string Name { get { return mName; } }
        public string Revision { get { return mRevision; } }

        public ForeignReference(string name, string rev)
        {
            mName = name;
            mRevision = rev;
        }

        string mName;
        string mRevision;
    }

    public class TagObjectReference : ForeignReference
    {
        public string ObjectId { get { return mObjectId; } }

        public TagObjectReference(string name, string objectId, string rev) :
            base(name, rev)
        {
            mObjectId = objectId;
        }

        string mObjectId;
    }

    public class ForeignReferences
    {
        public IList<ForeignReference> Tags;
        public IList<ForeignReference> Heads;
    }
}
