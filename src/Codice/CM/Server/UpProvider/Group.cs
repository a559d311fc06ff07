/*
 * Holds a group name, which can be changed after construction, and a member list created empty
 * with each instance; callers fill that list through the getter, since Members has no setter.
 */
using System.Collections;

namespace Codice.CM.Server.UpProvider
{
    public class Group
    {
        public Group(string groupName)
        {
            mGroupName = groupName;
        }

        public string GroupName
        {
            get
            {
                return mGroupName;
            }
            set
            {
                mGroupName = value;
            }
        }

        public ArrayList Members
        {
            get
            {
                return mMembers;
            }
        }

        private string mGroupName;
        private ArrayList mMembers = new ArrayList();
    }
}
