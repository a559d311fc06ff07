// Stands in for members of the LibGit2Sharp build the code was written against, which the served
// LibGit2Sharp package does not have: PackBuilder.Insert, PackBuilder.ObjectCount and Written,
// ObjectDatabase.Lookup(id, type) and Tree.Iterator. They hand on to the served package's
// PackBuilder.Add, its object counters, Repository.Lookup and the tree entries. The class is in
// the global namespace because some callers name the LibGit2Sharp types in full, without a using.
using System;
using System.Reflection;

using LibGit2Sharp;

public static class ObjectDatabaseAndPackBuilderExtensions
{
    extension(PackBuilder packBuilder)
    {
        public long ObjectCount
        {
            get { return (long)mObjectsCountProperty.GetValue(packBuilder); }
        }

        public long Written
        {
            get { return (long)mWrittenObjectsCountProperty.GetValue(packBuilder); }
        }
    }

    extension(Tree tree)
    {
        public TreeIterator Iterator
        {
            get { return new TreeIterator(tree); }
        }
    }

    /// <summary>
    /// The name is only a hint for delta compression in git; the served package takes none.
    /// </summary>
    public static void Insert(this PackBuilder packBuilder, ObjectId id, string name)
    {
        packBuilder.Add(id);
    }

    /// <summary>
    /// Null when the object is not in the database or is of another type.
    /// </summary>
    public static GitObject Lookup(this ObjectDatabase database, ObjectId id, GitObjectType type)
    {
        Repository repository = GetRepository(database);

        if (!database.Contains(id))
            return null;

        return repository.Lookup(id, ToObjectType(type));
    }

    static Repository GetRepository(ObjectDatabase database)
    {
        PackObjectDatabase packDatabase = database as PackObjectDatabase;
        if (packDatabase != null)
            return packDatabase.Repository;

        // A database handed out by Repository.ObjectDatabase keeps its repository here.
        return (Repository)mRepoField.GetValue(database);
    }

    static ObjectType ToObjectType(GitObjectType type)
    {
        switch (type)
        {
            case GitObjectType.Commit:
                return ObjectType.Commit;
            case GitObjectType.Tree:
                return ObjectType.Tree;
            case GitObjectType.Blob:
                return ObjectType.Blob;
            case GitObjectType.Tag:
                return ObjectType.Tag;
            default:
                throw new ArgumentException("Unknown git object type " + type);
        }
    }

    // The served package keeps its pack builder counters internal.
    static readonly PropertyInfo mObjectsCountProperty = typeof(PackBuilder).GetProperty(
        "ObjectsCount", BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly PropertyInfo mWrittenObjectsCountProperty = typeof(PackBuilder).GetProperty(
        "WrittenObjectsCount", BindingFlags.NonPublic | BindingFlags.Instance);

    static readonly FieldInfo mRepoField = typeof(ObjectDatabase).GetField(
        "repo", BindingFlags.NonPublic | BindingFlags.Instance);
}
