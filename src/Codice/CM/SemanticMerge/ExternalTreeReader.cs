using System.Collections.Generic;
using System.IO;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Reads the tree an external parser writes. One line per declaration, in file order, a
    /// container before its children:
    ///     depth TAB kind TAB isContainer(0|1) TAB startOffset TAB endOffset TAB identifier
    /// depth 0 is a top-level declaration; offsets are character positions in the source, the
    /// end exclusive. A line "error TAB message" reports a parsing error.
    /// </summary>
    internal static class ExternalTreeReader
    {
        internal static List<SpanNode> Read(string treeFile, out List<Error> errors)
        {
            List<SpanNode> result = new List<SpanNode>();
            List<SpanNode> path = new List<SpanNode>();
            errors = null;

            foreach (string line in File.ReadAllLines(treeFile))
            {
                if (line.Length == 0)
                    continue;

                string[] fields = line.Split('\t');

                if (fields[0] == ERROR_TAG)
                {
                    if (errors == null)
                        errors = new List<Error>();
                    errors.Add(new Error(fields.Length > 1 ? fields[1] : string.Empty));
                    continue;
                }

                int depth;
                if (fields.Length < 6 || !int.TryParse(fields[0], out depth))
                    throw new InvalidDataException("Wrong line in the parser output: " + line);

                SpanNode node = new SpanNode();
                node.Kind = fields[1];
                node.IsContainer = fields[2] == "1";
                node.Start = int.Parse(fields[3]);
                node.End = int.Parse(fields[4]);
                node.Identifier = fields[5];

                if (depth > path.Count)
                    throw new InvalidDataException("Wrong depth in the parser output: " + line);

                path.RemoveRange(depth, path.Count - depth);

                if (depth == 0)
                    result.Add(node);
                else
                    path[depth - 1].Children.Add(node);

                path.Add(node);
            }

            return result;
        }

        const string ERROR_TAG = "error";
    }
}
