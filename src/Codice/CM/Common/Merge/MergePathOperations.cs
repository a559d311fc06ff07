using System;
using System.Collections;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Class with different operations on paths
    /// </summary>
    public class MergePathOperations
    {
        /*** User methods ***/

        /// <summary>
        /// Get the name of an item in a path
        /// </summary>
        /// <param name="cmPath">path</param>
        /// <returns>name os the item</returns>
        public static String GetName(String cmPath)
        {
            return GetName(cmPath, "/");
        }

        /// <summary>
        /// Get the name of an item in a path
        /// </summary>
        /// <param name="path">item path</param>
        /// <param name="separator">separator</param>
        public static String GetName(String path, String separator)
        {
            // Null, an empty path and the root all give an empty name.
            if (path == null || path == String.Empty)
                return String.Empty;

            if (path == separator)
                return String.Empty;

            // Only the first character of the separator is used. A path with no separator is
            // returned whole, since LastIndexOf gives -1.
            String name = path.Substring(path.LastIndexOf(separator[0]) + 1);

            return name;
        }

        /// <summary>
        /// returns the parent path of a given path
        /// </summary>
        /// <param name="cmPath">item path</param>
        /// <returns>the parent path</returns>
        public static String GetParent(String cmPath)
        {
            return GetParent(cmPath, "/");
        }

        /// <summary>
        /// returns the parent path of a given path
        /// </summary>
        /// <param name="path">item path</param>
        /// <param name="separator">separator char</param>
        /// <returns>the parent path</returns>
        public static String GetParent(String path, String separator)
        {
            if (path == null || path == String.Empty)
                return String.Empty;

            // The parent of the root is the root itself.
            if (path == separator)
                return path;

            int idxLastSlash = path.LastIndexOf(separator[0]);
            // A top-level item such as "/a" has the root "/" as its parent, not an empty string.
            if (idxLastSlash == 0) return separator;

            // A path with no separator makes LastIndexOf return -1, and Substring then throws an
            // ArgumentOutOfRangeException.
            return path.Substring(0, idxLastSlash);
        }

        /// <summary>
        /// Combine two paths
        /// </summary>
        /// <param name="path1">path 1</param>
        /// <param name="path2">path 2</param>
        /// <returns>the combined path</returns>
        public static String CombineCmPath(String path1, String path2)
        {
            return CombinePath(path1, path2, "/");
        }

        /// <summary>
        /// Combine two paths
        /// </summary>
        /// <param name="path1">path 1</param>
        /// <param name="path2">path 2</param>
        /// <param name="separator">seprator char</param>
        /// <returns>the combined path</returns>
        public static String CombinePath(String path1, String path2, String separator)
        {
            // This avoids a double separator under the root: "/" and "a" give "/a", while "/x" and
            // "a" give "/x/a".
            if (path1 == separator)
            {
                return path1 + path2;
            }
            else
                return path1 + separator + path2;
        }

        /// <summary>
        /// checks if path is inside folder or the same as folder
        /// </summary>
        /// <param name="path">parent path</param>
        /// <param name="folder">folder path</param>
        /// <returns>true is inside or the same</returns>
        public static bool IsInsidePathOrSamePath(String path, String folder)
        {
            if (path == folder)
                return true;
            else
                return IsInsidePath(path, folder);
        }

        /// <summary>
        /// checks if path is inside folder 
        /// (checks if folder is a parent of path)
        /// </summary>
        /// <param name="path">path</param>
        /// <param name="folder">folder</param>
        public static bool IsInsidePath(String path, String folder)
        {
            // The trailing slash keeps "/ab" from counting as inside "/a", since only
            // "/ab".StartsWith("/a/") is tested.
            folder = GetPathWithSlash(folder);
            return path.StartsWith(folder, StringComparison.Ordinal);
        }

        /// <summary>
        /// applies the move operations that affect the given path
        /// </summary>
        /// <param name="path">path</param>
        /// <param name="movedList">move operations</param>
        /// <returns>path applied if affected</returns>
        public static string ApplyMoveOperationsOnPath(String path, ArrayList movedList)
        {
            return ProcessMoveOperationsOnPath(path, movedList, null, true);
        }

        /// <summary>
        /// Rename an item (rename its path)
        /// </summary>
        /// <param name="cmPath">item path</param>
        /// <param name="newName">new name</param>
        /// <returns>the final path with name applied</returns>
        public static string RenameItem(string cmPath, string newName)
        {
            // The root cannot be renamed and is returned unchanged.
            if (cmPath == "/")
                return cmPath;

            string parentPath = GetParent(cmPath);

            return CombineCmPath(parentPath, newName);
        }

        /*** Package internal methods ***/
        /// <summary>
        /// makes sure path ends with '/'
        /// </summary>
        /// <param name="path">path</param>
        /// <returns>path with slash at the end</returns>
        internal static String GetPathWithSlash(String path)
        {
            if (path.EndsWith("/", StringComparison.Ordinal))
                return path;
            return path + "/";
        }

        /// <summary>
        /// create a move operation
        /// </summary>
        /// <param name="srcPath">source path</param>
        /// <param name="srcParentItemId">source parent item</param>
        /// <param name="dstPath">destination path</param>
        /// <param name="dstParentItemId">destination parent item</param>
        /// <param name="revInfo">revisio info</param>
        /// <param name="itemFSProtection">item fs mode</param>
        /// <returns>the move operation created</returns>
        internal static DiffMoved CreateMoveOperation(
            String srcPath, Int64 srcParentItemId,
            String dstPath, Int64 dstParentItemId,
            RevisionInfo revInfo, int itemFSProtection)
        {
            return new DiffMoved(
                revInfo,itemFSProtection,
                srcPath, srcParentItemId,
                dstPath, dstParentItemId);
        }

        /// <summary>
        /// changes the name of the destination path of the dif
        /// but keeping the origin path
        /// </summary>
        /// <param name="diffOp">change requested as a diff operation</param>
        /// <param name="newName">is the new name</param>
        /// <returns>the move operation created</returns>
        internal static DiffMoved RenameDestination(Difference diffOp, String newName)
        {
            // The item's current path is taken as the move source, so source and destination share
            // a parent and the move only renames the item.
            string srcPath = diffOp.Path;
            string dstPath = MergePathOperations.RenameItem(
                srcPath, newName);
            return CreateMoveOperation(
                srcPath, diffOp.ParentItemId,
                dstPath, diffOp.ParentItemId,
                diffOp.RevInfo, diffOp.ItemFSProtection);
        }

        /*** Private methods ***/

        static String ProcessMoveOperationsOnPath(
            String path, ArrayList movedList, String filter, bool bApply)
        {
            // Work is done on a copy, so removing handled moves never changes the caller's list.
            IList movedOngoing = movedList.Clone() as IList;
            ArrayList movedProcessed;

            // The moves are run again until a pass applies none, because one move can change the
            // path so that another move then matches it.
            do
            {
                movedProcessed = new ArrayList();
                ArrayList movedAlreadyProcessed =
                    new ArrayList();

                foreach (DiffMoved move in movedOngoing)
                {
                    if (DiscardRename(move, movedProcessed))
                        continue;

                    // The ends of a move are first rewritten by the moves already applied in this
                    // pass, undoing them (bApply false), so they are compared on the same footing
                    // as the path.
                    String srcPath = ApplyPreviousMoves(
                        move.SrcPath, movedAlreadyProcessed);
                    String dstPath = ApplyPreviousMoves(
                        move.DstPath, movedAlreadyProcessed);
                        
                    if (filter != null &&
                        !MergePathOperations.IsInsidePathOrSamePath(filter, srcPath))
                    {
                        continue;
                    }

                    // When applying, the path is matched against the source and rewritten to the
                    // destination; when undoing, it is the other way round.
                    String finalPath = (bApply) ?
                        srcPath : dstPath;

                    if (MergePathOperations.IsInsidePathOrSamePath(path, finalPath))
                    {
                        if (bApply)
                        {
                            path = ProcessMovedOnPath(path, srcPath, dstPath);
                        }
                        else
                        {
                            path = ProcessMovedOnPath(path, dstPath, srcPath);
                        }
                        movedProcessed.Add(move);
                        movedAlreadyProcessed.Add(move);
                    }
                }
                foreach (Object obj in movedProcessed)
                {
                    movedOngoing.Remove(obj);
                }
            }
            while (movedProcessed.Count > 0);

            return path;
        }

        private static String ApplyPreviousMoves(String path, IList movedProcessed)
        {
            ArrayList myIteminNewList;
            foreach (DiffMoved ranme in movedProcessed)
            {
                myIteminNewList = new ArrayList(1);
                myIteminNewList.Add(ranme);
                path = ProcessMoveOperationsOnPath(path, myIteminNewList, null, false);
            }
            return path;
        }

        static bool DiscardRename(DiffMoved move, IList processed)
        {
            foreach (DiffMoved other in processed)
            {
                // Only a second move of the same item can be discarded here.
                if (!move.ItemId.Equals(other.ItemId))
                {
                    continue;
                }
                String srcParentBefore = GetParent(move.SrcPath);
                String dstParentBefore = GetParent(move.DstPath);

                // Both moves must be plain renames, with the source and destination in the same
                // parent, for the later one to be discarded.
                if (srcParentBefore != dstParentBefore)
                {
                    continue;
                }

                String srcParentAfter = GetParent(other.SrcPath);
                String dstParentAfter = GetParent(other.DstPath);

                if (srcParentAfter != dstParentAfter)
                {
                    continue;
                }

                // The discarded move is added to the processed list, so the caller removes it from
                // the ongoing list and it is not tried again.
                processed.Add(move);
                return true;
            }
            return false;
        }

        static String ProcessMovedOnPath(String path, String oldPath, String newPath)
        {
            // The root is never rewritten; for any other path the oldPath prefix is replaced by
            // newPath, e.g. "/a/b" moved from "/a" to "/c" gives "/c/b".
            if (path == "/")
                return path;
            else
                path = path.Substring(oldPath.Length);

            return newPath + path;
        }
    }
}
