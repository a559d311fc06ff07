/*
 * Builds the diff model the web API returns for two files on disk. The public Get supplies default
 * move-detection options, text settings and colors, and then the private overload reads both files
 * whole into DiffContent. A plain line diff is run unless a semantic diff is asked for. The
 * semantic path falls back to the line diff when the right file's extension maps to plain text,
 * when the semantic result is null, or when it throws. A null drawing info becomes an empty model
 * instead of a null response.
 */
using System;
using System.IO;
using System.Text;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.LogWrapper;
using XDiffGui;

using WebAdmin.WebApi.Models;
using XDiffGui.Semantic;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class Diff
    {
        /// <summary>
        /// Entry point for callers. It forwards to the full overload with fresh default
        /// move-detection options, a fixed Settings value and the library's default base and source
        /// colors.
        /// </summary>
        internal static TextDiffModel Get(
            string leftFile,
            string rightFile,
            bool isSemantic,
            ComparisonMethodTypes comparisonMethodTypes)
        {
            return Get(
                leftFile,
                rightFile,
                isSemantic,
                comparisonMethodTypes,
                new MovedDetectionOptionsInfo(),
                new Settings(4, false),
                DiffMergeDefaultColors.DEFAULT_BASE_COLOR,
                DiffMergeDefaultColors.DEFAULT_SOURCE_COLOR);
        }

        /// <summary>
        /// Every nested object and both line-mapping lists are created empty rather than left null,
        /// so a "no diff" answer keeps the same shape as a real one, just with zero lines.
        /// </summary>
        internal static TextDiffModel GetEmptyTextDiffModel()
        {
            return new TextDiffModel
            {
                DrawingInfo = new DrawingInfo
                {
                    Left = new TextBoxDrawingInfo(),
                    Right = new TextBoxDrawingInfo(),
                },
                LineMapping = new LineMapping
                {
                    SourceEditor = new System.Collections.Generic.List<int>(),
                    DestinationEditor = new System.Collections.Generic.List<int>()
                }
            };
        }

        static TextDiffModel Get(
            string leftFile,
            string rightFile,
            bool isSemantic,
            ComparisonMethodTypes comparisonMethod,
            MovedDetectionOptionsInfo movedDetectionOptions,
            Settings textSettings,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            // The drawing info is built first and only then adapted to the API model, so the null
            // check below sits in one place for both the text and the semantic paths.
            DiffDrawingInfo diffDrawingInfo = GetDiffDrawingInfo(
                leftFile,
                rightFile,
                isSemantic,
                comparisonMethod,
                movedDetectionOptions,
                textSettings,
                leftTextBoxColor,
                rightTextBoxColor);

            if (diffDrawingInfo == null)
            {
                return GetEmptyTextDiffModel();
            }

            return TextDiffModelAdapter.Get(diffDrawingInfo);
        }

        static DiffDrawingInfo GetDiffDrawingInfo(
            string leftFile,
            string rightFile,
            bool isSemantic,
            ComparisonMethodTypes comparisonMethod,
            MovedDetectionOptionsInfo movedDetectionOptions,
            Settings textSettings,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            // Both files are read before any branch and outside the try below, so a read failure
            // such as a missing file propagates out of Get instead of being logged and retried.
            DiffContent leftContent = GetDiffContentFromFile(leftFile);
            DiffContent rightContent = GetDiffContentFromFile(rightFile);

            if (!isSemantic)
            {
                return TextBasedDiff.Get(
                    leftContent,
                    rightContent,
                    comparisonMethod,
                    movedDetectionOptions,
                    leftTextBoxColor,
                    rightTextBoxColor);
            }

            // The language is chosen only from the right file's extension; the left file's
            // extension plays no part.
            string extension =  Path.GetExtension(rightFile);
            Codice.Tree.Language langId = Codice.CM.SemanticMerge.LanguageGetter.GetLanguage(extension);

            const Codice.Tree.Language LanguageIdText = Codice.Tree.Language.TEXT;
            // A TEXT language means no semantic parser applies, so the plain line diff is used
            // straight away.
            if (langId == LanguageIdText)
            {
                return TextBasedDiff.Get(
                    leftContent,
                    rightContent,
                    comparisonMethod,
                    movedDetectionOptions,
                    leftTextBoxColor,
                    rightTextBoxColor);
            }

            try
            {
                DiffDrawingInfo semanticDiffDrawingInfo = SemanticDiff.Get(
                    leftContent,
                    rightContent,
                    langId,
                    extension,
                    comparisonMethod,
                    textSettings,
                    leftTextBoxColor,
                    rightTextBoxColor);

                // SemanticDiff returns null when its calculator yields no result; that case falls
                // through to the line diff rather than returning nothing.
                if (semanticDiffDrawingInfo != null)
                {
                    return semanticDiffDrawingInfo;
                }

                return TextBasedDiff.Get(
                    leftContent,
                    rightContent,
                    comparisonMethod,
                    movedDetectionOptions,
                    leftTextBoxColor,
                    rightTextBoxColor);
            }
            catch (Exception e)
            {
                // Only the message is logged as an error; the stack trace goes out at debug level,
                // and the exception is swallowed in favor of the line diff.
                mLog.ErrorFormat("Semantic differences couldn't be calculated: {0}", e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);

                return TextBasedDiff.Get(
                    leftContent,
                    rightContent,
                    comparisonMethod,
                    movedDetectionOptions,
                    leftTextBoxColor,
                    rightTextBoxColor);
            }
        }

        static DiffContent GetDiffContentFromFile(string file)
        {
            return DiffContent.Build(ReadFile(file));
        }

        /// <summary>
        /// With no encoding given, Encoding.Default is used. StreamReader still honors a byte order
        /// mark in the file, so only files without one depend on the platform default.
        /// </summary>
        static string ReadFile(string fileName, Encoding defaultEncoding = null)
        {
            using (StreamReader reader = new StreamReader(fileName, defaultEncoding ?? Encoding.Default))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// One logger shared by every call, under the "webui" name.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}
