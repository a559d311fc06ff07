/*
 * Checks the C# semantic merge and diff: a method moved on one side and changed on the other, a
 * conflict when both sides change the same method, a method moved to another class, and a merge
 * across two files between which a method moved. Each test gets its own temp folder, created in
 * the constructor and deleted in Dispose, and Write puts each text version there as a file, since
 * the merge calls take paths. BASE, M1 and M2 are the shared source that every variant is built
 * from by string replacement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Client.Differences;
using Codice.CM.SemanticMerge;
using Codice.CM.SemanticMerge.MultiFile;
using Codice.Tree;
using Xunit;

namespace Server.Tests.Client
{
    public class SemanticMergeTests : IDisposable
    {
        public SemanticMergeTests()
        {
            Directory.CreateDirectory(mDir);
        }

        public void Dispose()
        {
            Directory.Delete(mDir, true);
        }

        [Fact]
        public void MergeKeepsAMovedMethodWithTheOtherSidesChange()
        {
            // Source changes M1's body while destination only swaps M1 and M2; the expected result
            // is the swapped order with the new body.
            string src = BASE.Replace("int x = 1;", "int x = 10;");
            string dst = BASE.Replace(M1 + "\n" + M2, M2 + "\n" + M1);

            string result = Merge(BASE, src, dst);

            Assert.Equal(dst.Replace("int x = 1;", "int x = 10;"), result);
        }

        [Fact]
        public void MergeWithBothSidesChangingOneMethodIsAConflict()
        {
            string src = BASE.Replace("int x = 1;", "int x = 10;");
            string dst = BASE.Replace("int x = 1;", "int x = 20;");

            // A false return from the merge becomes null in Merge, so null means a conflict here.
            Assert.Null(Merge(BASE, src, dst));
        }

        [Fact]
        public void DiffFindsAMethodMovedToAnotherClass()
        {
            // M2 is cut from A, and a class B holding it is added inside the namespace after A.
            string dst = BASE.Replace(M2, string.Empty).Replace(
                "    }\n}\n", "    }\n\n    class B\n    {\n" + M2 + "    }\n}\n");

            RoslynSyntaxTreeBuilderCS parser = new RoslynSyntaxTreeBuilderCS();
            DifferenceNodesCache diff = DifferencesCalculator.Calculate(
                parser.Parse("a.cs", BASE), parser.Parse("a.cs", dst),
                new TextComparer.Settings(4, false), null, null);

            DifferenceNodesCache.Moved moved = Assert.Single(diff.GetMoved());
            // The moved node keeps its identifier M2() and its new parent is class B.
            Assert.Equal(MovedType.ParentChanged, moved.Type);
            Assert.Equal("M2()", moved.DstNode.Declaration.Identifier);
            Assert.Equal("B", moved.DstParentNode.Declaration.Identifier);
        }

        [Fact]
        public void MultiFileMergeTakesTheChangeToWhereTheMethodMoved()
        {
            string aBase = "class A\n{\n" + M1 + "}\n";
            string bBase = "class B\n{\n" + M2 + "}\n";
            // Source moves M1 out of file a into file b after M2; destination leaves M1 in a and
            // changes its body to x = 2.
            string aSrc = "class A\n{\n}\n";
            string bSrc = "class B\n{\n" + M2 + "\n" + M1 + "}\n";
            string aDst = aBase.Replace("int x = 1;", "int x = 2;");

            // Each contributor gives one file's base, source and destination paths under an id;
            // file b's destination is its unchanged base.
            List<MergeMoveContributor> contributors = new List<MergeMoveContributor>
            {
                new MergeMoveContributor(1, Language.CSharp,
                    Write("aB.cs", aBase), Write("aS.cs", aSrc), Write("aD.cs", aDst), null),
                new MergeMoveContributor(2, Language.CSharp,
                    Write("bB.cs", bBase), Write("bS.cs", bSrc), Write("bD.cs", bBase), null)
            };

            TreeNode baseTree, dstTree, srcTree;
            MultiFileDifferencesCalculator.BuildMultiFileTreeNodes(
                contributors, out baseTree, out dstTree, out srcTree);

            SemanticMergeSource source = new SemanticMergeSource(new RoslynSyntaxTreeBuilderCS());
            // Initialize takes the trees in destination, base, source order, not the order
            // BuildMultiFileTreeNodes returns them in.
            source.Initialize(dstTree, baseTree, srcTree);

            List<string> results = new List<string>
            {
                Path.Combine(mDir, "aR.cs"), Path.Combine(mDir, "bR.cs")
            };

            // Result paths and encodings are matched by position to the contributors, one per
            // file.
            Assert.True(AutomaticSemanticMergeMultiFile.Merge(
                source, results, new List<Encoding> { null, null }, Language.CSharp,
                ComparisonMethodTypes.IgnoreEol, new TextComparer.Settings(4, false)));

            // The destination's change follows M1 to file b, and file a ends as the source left
            // it, with no methods.
            Assert.Equal(aSrc, File.ReadAllText(results[0]));
            Assert.Equal(bSrc.Replace("int x = 1;", "int x = 2;"), File.ReadAllText(results[1]));
        }

        string Merge(string baseText, string srcText, string dstText)
        {
            string result = Path.Combine(mDir, "result.cs");

            bool merged = AutomaticSemanticMerge.Merge(
                Write("base.cs", baseText), Write("src.cs", srcText), Write("dst.cs", dstText),
                result, Language.CSharp, ComparisonMethodTypes.IgnoreEol,
                new TextComparer.Settings(4, true));

            return merged ? File.ReadAllText(result) : null;
        }

        string Write(string name, string content)
        {
            string path = Path.Combine(mDir, name);
            File.WriteAllText(path, content);
            return path;
        }

        const string M1 = "        void M1()\n        {\n            int x = 1;\n        }\n";
        const string M2 = "        void M2()\n        {\n            int y = 2;\n        }\n";
        const string BASE = "namespace N\n{\n    class A\n    {\n" + M1 + "\n" + M2 + "    }\n}\n";

        readonly string mDir = Path.Combine(Path.GetTempPath(), "semanticmerge-" + Guid.NewGuid());
    }
}
