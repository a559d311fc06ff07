using System.IO;

using ClangSharp;
using ClangSharp.Interop;
using Codice.CM.SemanticMerge;
using Xunit;

namespace Server.Tests.Client
{
    // The semantic merge's comment checks on a file parsed by libclang.
    public class CommentsCheckerTests
    {
        [Fact]
        public void CharacterInsideACommentIsSkippedAndTheOneOutsideFound()
        {
            string source = "int a; /* b; */\n";
            // In the test folder: the temp folder is the started server's, gone once its tests end.
            string path = Path.Combine(System.AppContext.BaseDirectory, Path.GetRandomFileName() + ".c");
            File.WriteAllText(path, source);
            try
            {
                using (CXIndex index = CXIndex.Create())
                {
                    // libclang's crash handlers would take the runtime's own signals: off, as a host keeps them.
                    Clang.CrashRecovery = false;
                    using (TranslationUnit unit = TranslationUnit.GetOrCreate(
                        CXTranslationUnit.Parse(index, path, new string[0], new CXUnsavedFile[0],
                            CXTranslationUnit_Flags.CXTranslationUnit_None)))
                    {
                        Assert.True(CommentsChecker.IsWithinComment(unit, source.IndexOf("b;")));
                        Assert.Equal(5, CharacterFinder.FindOutsideCommentsInRange(unit, 0, source.Length, ';'));
                    }
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
