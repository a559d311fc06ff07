/*
 * Form models for managing users, groups and group membership. Binding checks only the fields
 * marked [Required].
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class AddUserModel
    {
        [Required, Display(Name = "User name")]
        public string Name { get; set; }
        [Required, Display(Name = "Password")]
        public string Password { get; set; }
    }

    public class EditUserModel
    {
        /// <summary>
        /// OldName and Password carry no attributes, so they may arrive null or empty; only NewName
        /// is required.
        /// </summary>
        public string OldName{ get; set; }
        [Required, Display(Name = "New user name")]
        public string NewName { get; set; }
        public string Password { get; set; }
    }

    public class AddGroupModel
    {
        [Required, Display(Name = "Group name")]
        public string Name { get; set; }
    }

    public class EditGroupModel
    {
        public string OldName { get; set; }
        [Required, Display(Name = "New group name")]
        public string NewName { get; set; }
    }

    public class AddMemberModel
    {
        [Required, Display(Name = "Member name")]
        public string Member { get; set; }
        /// <summary>
        /// Group has no [Required] attribute, so binding accepts a member with no group set.
        /// </summary>
        public string Group { get; set; }
    }
}
