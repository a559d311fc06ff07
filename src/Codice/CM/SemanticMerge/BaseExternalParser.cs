/*
 * Hands parsing to an outside process held by an ExternalParserRunner. InitRunner starts the
 * runner and throws when the start fails, and EndRunner ends it. Parse writes the content to a
 * temporary source file and has the runner write a tree file. It then reads declarations and
 * errors from that file with ExternalTreeReader and builds the TreeNode with SpanTreeBuilder over
 * the given content. Both temporary files are then removed, except that the tree file is kept when
 * parser logging is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Common;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// A parser that hands each file to an outside process (see ExternalParserRunner and
    /// ExternalTreeReader for how they talk) and builds the tree from its answer.
    /// </summary>
    public abstract class BaseExternalParser : IExternalParser
    {
        public static bool IsExternalParser(IParser parser)
        {
            // Any IParser that implements IExternalParser counts, not only subclasses of this
            // class.
            return parser is IExternalParser;
        }

        protected BaseExternalParser(ExternalParserRunner runner, bool isParserLogEnabled)
        {
            mRunner = runner;
            mIsParserLogEnabled = isParserLogEnabled;
        }

        public void InitRunner(ParserRunnerInfo runnerInfo)
        {
            ExecutionResult result = mRunner.Start(runnerInfo);

            // Any result other than Success throws, carrying the runner's own error message.
            if (result.Result != ExecutionResult.ResultType.Success)
                throw new InvalidOperationException(result.ErrorMessage);
        }

        public void EndRunner()
        {
            mRunner.End();
        }

        public TreeNode Parse(string fileName, string content)
        {
            string sourceFile = Path.GetTempFileName();
            string treeFile = Path.GetTempFileName();

            try
            {
                // A null content is written as an empty file. UTF8Encoding(false) writes no byte
                // order mark.
                File.WriteAllText(sourceFile, content ?? string.Empty, new UTF8Encoding(false));
                // GetTempFileName already created an empty file at treeFile. Deleting it means
                // that a file found there later was written by the runner.
                File.Delete(treeFile);

                ExecutionResult result = mRunner.Parse(sourceFile, treeFile);

                if (result.Result != ExecutionResult.ResultType.Success)
                    throw new InvalidOperationException(string.Format(
                        "The parser couldn't parse '{0}': {1}", fileName, result.ErrorMessage));

                List<Error> errors;
                List<SpanNode> declarations = ExternalTreeReader.Read(treeFile, out errors);

                return new SpanTreeBuilder(content).Build(fileName, declarations, errors);
            }
            finally
            {
                // This runs whether parsing returned or threw.
                DeleteFile(sourceFile);

                if (!mIsParserLogEnabled)
                    DeleteFile(treeFile);
            }
        }

        /// <summary>
        /// Removes the file if it exists. An IOException is swallowed so that a file that can't be
        /// removed doesn't break the cleanup in Parse.
        /// </summary>
        static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException)
            {
            }
        }

        readonly ExternalParserRunner mRunner;
        readonly bool mIsParserLogEnabled;
    }
}
