/*
 * Lists the object kinds that can be stored in a repository, each with a fixed explicit number.
 */
namespace Codice.CM.Common
{
    public enum ObjectType
    {
        /// <summary>
        /// The values are explicit and leave gaps, so adding a member elsewhere never renumbers
        /// these; Unknown sits apart at 100.
        /// </summary>
        RepObject = 0,
        Branch = 1,
        Item = 2,
        Revision = 3,
        ChildItem = 4,
        Marker = 8,
        Link = 9,
        LinkRealization = 10,
        Attribute = 11,
        AttributeRealization = 14,
        ChangeSet = 15,
        MoveRealization = 16,
        Repository = 17,
        Review = 18,
        ReviewComment = 19,
        SecuredPath = 20,
        SecuredItem = 22,
        Unknown = 100,
    }
}
