namespace PlasticPipe5.Codice.CM.Common
{
    /// <summary>
    /// Types of the repository objects.
    /// </summary>
    public enum ObjectType : int
    {
        /// <summary>
        /// Represents any RepObject type. Specific objects like items,
        /// revision and so on should express the internal type of the object.
        /// </summary>
        RepObject = 0,
        /// <summary>
        /// Branches are useful for organizing the changes of the object 
        /// repository.
        /// </summary>
        Branch,
        /// <summary>
        /// Item objects are important for handling a directory or a file.
        /// This class only has the information shared by directories and
        /// files.
        /// This class has also a revision that contains the actual data.
        /// </summary>
        Item,
        /// <summary>
        /// Revision class, this is the parent of data containing classes
        /// like a text file or a binary file, it's also the parent of
        /// a directory so it holds the lists.
        /// </summary>
        Revision,
        /// <summary>
        /// ChildItem is an object that describes the children of a directory
        /// in a particular revision.
        /// This class also holds info related to the relationship with the parent 
        /// directory and its revision.
        /// </summary>
        ChildItem,
        /// <summary>
        /// TextRevisionData holds text files data.
        /// </summary>
        TextRevisionData = 6,
        /// <summary>
        /// BinaryRevisionData holds binary files data.
        /// </summary>
        BinaryRevisionData,
        /// <summary>
        /// Represent an specific point in the history.
        /// </summary>
        Marker,
        /// <summary>
        /// Represents a link/relationship and optionally an interval between two objects.
        /// </summary>
        Link,
        /// <summary>
        /// Represents a link/relationship and optionally an interval between two objects, so the object
        /// realization takes place.
        /// </summary>
        LinkRealization,
        /// <summary>
        /// Represents an attribute.
        /// </summary>
        Attribute,
        /// <summary>
        /// Explicit values skip 5, 12 and 13; members after this entry continue from 14, so
        /// ChangeSet is 15.
        /// </summary>
        AttributeRealization = 14,
        /// <summary>
        /// Represents a repository changeset
        /// </summary>
        ChangeSet,
        /// <summary>
        /// Represents the move of a directory and all the revisions of the subtree (the different bases).
        /// </summary>
        MoveRealization,
        /// <summary>
        /// Describes a repository
        /// </summary>
        Repository,

        /// <summary>
        /// Describes a review
        /// </summary>
        Review,

        /// <summary>
        /// Describes a review comment
        /// </summary>
        ReviewComment,

        /// <summary>
        /// Describes a secured path.
        /// </summary>
        SecuredPath
    }
}
