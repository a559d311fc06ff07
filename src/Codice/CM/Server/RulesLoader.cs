/*
 * Finds a named rules file among a tree node's children, reads that revision's content from the
 * database and returns its rule lines. LoadRulesFromTree returns null when there is no tree, no
 * matching child, no revision info, a revision that is not a text or binary file, or a zero size.
 * LoadRulesFromRevision picks the buffer by size: content above 8 MB goes to a temporary file, and
 * smaller content goes into a pooled byte array. Both paths rewind the stream and pass it to
 * LoadRulesFromStream, which trims each line, skips blank and '#' lines and passes the rest
 * through CleanOldWorkspaceVariable.FromRule.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;
using Codice.Utils.Buffers;
using Codice.Client.BaseCommands.Filters;

namespace Codice.CM.Server
{
    internal static class RulesLoader
    {
        internal static List<string> LoadRulesFromTree(
            uint orgId,
            RepId repId,
            Common.Tree.TreeNode tree,
            string rulesFileName,
            StringComparison nameComparison,
            SEID user)
        {
            // Callers must treat null as "no rules", which is distinct from an empty list.
            if (tree == null)
                return null;

            Common.Tree.TreeNode rulesNode = tree.GetChildByName(
                rulesFileName.AsSpan(), nameComparison);

            if (rulesNode == null || rulesNode.RevInfo == null)
                return null;

            if (rulesNode.RevInfo.Type != EnumRevisionType.enTextFile &&
                rulesNode.RevInfo.Type != EnumRevisionType.enBinaryFile)
                return null;

            if (rulesNode.RevInfo.Size == 0)
                return null;

            return LoadRulesFromRevision(orgId, repId, rulesNode.RevInfo.Id, rulesNode.RevInfo.Size, user);
        }

        static List<string> LoadRulesFromRevision(
            uint orgId,
            RepId repId,
            long revId,
            long revSize,
            SEID user)
        {
            byte[] buf = null;

            const int ONE_MEGABYTE = 1024 * 1024;
            const int MIN_RULES_FILE_SIZE = 8 * ONE_MEGABYTE;

            // The comparison is strict, so exactly 8 MB still takes the in-memory path, while a 9
            // MB revision is written to a temporary file.
            if (revSize > MIN_RULES_FILE_SIZE)
            {
                // DeleteOnClose removes the temporary file when the using block disposes the
                // stream, including when writing or parsing throws.
                using (FileStream stream = new FileStream(
                    TempPath.GetTempFilePath(), FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.Read, 4096, FileOptions.DeleteOnClose))
                {
                    DataFromDB.WriteToStream(orgId, repId, revId, stream, user);
                    stream.Flush();
                    // Without rewinding, the reader would start at the end of the written data and
                    // return no lines.
                    stream.Position = 0;

                    return LoadRulesFromStream(stream);
                }
            }

            // On this path revSize is at most 8 MB, so the cast to int cannot overflow.
            buf = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                (int)revSize);

            try
            {
                using (MemoryStream ms = new MemoryStream(buf))
                {
                    DataFromDB.WriteToStream(orgId, repId, revId, ms, user);
                    ms.Flush();

                    // Cutting the length to the bytes actually written makes the reader stop there
                    // instead of running on to the end of buf.
                    ms.SetLength(ms.Position);
                    ms.Position = 0;

                    return LoadRulesFromStream(ms);
                }
            }
            finally
            {
                // This runs even if the write or the parse throws; the rule list is complete
                // before the buffer goes back, so no result refers to it.
                FlexibleBufferPool.Shared.ReturnBuffer(buf);
            }
        }

        static List<string> LoadRulesFromStream(Stream ms)
        {
            List<string> result = new List<string>();

            using (StreamReader reader = new StreamReader(ms))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Trim away unnecessary spaces in the beginning and end
                    line = line.Trim();

                    // Skip over empty lines and comments
                    if (line == string.Empty || line[0] == '#')
                        continue;

                    string cleanedRuleContent = CleanOldWorkspaceVariable.FromRule(line);

                    result.Add(cleanedRuleContent);
                }
            }
            return result;
        }
    }
}
