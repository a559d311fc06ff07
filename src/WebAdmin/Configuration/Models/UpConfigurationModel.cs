/*
 * Plain data for the user and password mode. Users list the names of their groups, groups list
 * their members, and IsGroup marks members that are themselves groups. Nothing here initializes
 * the lists, so they can be null.
 */
using System.Collections.Generic;

namespace WebAdmin.Configuration.Models
{
    public class UpConfigurationModel
    {
        public List<UserModel> Users { get; set; }
        public List<GroupModel> Groups { get; set; }
    }

    public class UserModel
    {
        public string Name { get; set; }
        public List<string> Groups { get; set; }
    }

    public class GroupModel
    {
        public string Name { get; set; }
        public List<MemberModel> Members { get; set; }
    }

    public class MemberModel
    {
        public string Name { get; set; }
        public bool IsGroup { get; set;}
    }
}
