/*
 * Serializes a TreeForeignNode's direct children into the body of a Git tree object and stores it
 * through a MemoryObjectBuilder. Children are sorted first. Each entry is then written as an ASCII
 * mode, a space, the UTF-8 name, a zero byte and the child's revision in byte form. Child
 * revisions must already be set, which TreeHasher ensures by building children before their
 * parent.
 */
using System;
using System.IO;
using System.Text;

using LibGit2Sharp;

using Codice.CM.Common.Serialization;
using static Codice.Foreign.TreeForeignNode;
using Mode = Codice.Foreign.TreeForeignNode.Mode;

namespace Codice.Foreign
{
    public class TreeBuilder
    {
        public TreeBuilder(MemoryObjectBuilder objBuilder)
        {
            mBuilder = objBuilder;
        }

        public ObjectId Build(TreeForeignNode tree)
        {
            int length;
            // data is the shared buffer and only its first length bytes are valid. WriteObject
            // consumes them before the buffer is reused.
            byte[] data = GetData(tree, out length);

            return mBuilder.WriteObject(
                GitObjectType.Tree,
                data,
                length);
        }

        byte[] GetData(TreeForeignNode tree, out int length)
        {
            length = 0;

            // An empty directory yields length 0, so the object is stored as "tree 0\0" with no
            // entries.
            if (tree.ChildrenCount == 0)
                return new byte[0];

            var stream = new MemoryStream(mBuffer);
            var writer = new PlasticBinaryWriter(stream, Encoding.ASCII);

            // Git's entry order determines the id. Sorting runs only after the empty check because
            // SortChildren needs a non-null list.
            tree.SortChildren();

            foreach (TreeForeignNode node in tree.Children)
            {
                // Example: an executable file "run.sh" produces "100755 run.sh\0" followed by its
                // revision bytes.
                string mode = string.Format("{0} ", GetMode(node.Type), node.Name);
                writer.WriteBytes(Encoding.ASCII.GetBytes(mode));

                string name = string.Format("{0}\0", node.Name);
                writer.WriteBytes(Encoding.UTF8.GetBytes(name));

                // Reference and link nodes keep the revision they were created with; TreeHasher
                // sets the revision of the other nodes.
                byte[] shaBytes = mConverter.GetBytesFromSha(node.Revision);
                writer.WriteBytes(shaBytes, 0, shaBytes.Length);
            }

            length = writer.GetWrittenBytes();
            return mBuffer;
        }

        string GetMode(Mode mode)
        {
            switch (mode)
            {
                case Mode.Directory:
                    // Directories use the reduced "40000" form inside tree entries.
                    return GitFsProtections.DIRECTORY_REDUCED;
                case Mode.Link:
                    return GitFsProtections.LINK;
                case Mode.Symlink:
                    return GitFsProtections.SYMLINK;
                case Mode.ExecutableFile:
                    return GitFsProtections.EXECUTABLE_FILE;
                case Mode.NonExecutableFile:
                    return GitFsProtections.NON_EXECUTABLE_FILE;
                case Mode.NonExecutableGroupWritableFile:
                    return GitFsProtections.NON_EXECUTABLE_GROUP_WRITABLE_FILE;
            }

            throw new ForeignSCMLocalizableException("BisyncInvalidNodeType");
        }

        MemoryObjectBuilder mBuilder;

        /// <summary>
        /// This 4 MB buffer is reused by every Build call, so a tree's entries must fit in it or
        /// the fixed MemoryStream throws.
        /// </summary>
        byte[] mBuffer = new byte[4 * 1024 * 1024];
        BytesConverter mConverter = new BytesConverter();
    }
}
