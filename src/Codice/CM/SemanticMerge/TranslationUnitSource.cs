using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

using ClangSharp;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The source of a translation unit's main file, one character per byte (Latin-1), so the
    /// byte offsets libclang gives are its character indexes. Read once per translation unit.
    /// </summary>
    public static class TranslationUnitSource
    {
        extension(TranslationUnit translationUnit)
        {
            public string AsciiSource
            {
                get
                {
                    return mSources.GetValue(translationUnit, ReadSource);
                }
            }
        }

        static string ReadSource(TranslationUnit translationUnit)
        {
            string mainFile = translationUnit.Handle.Spelling.ToString();
            return Encoding.Latin1.GetString(File.ReadAllBytes(mainFile));
        }

        static readonly ConditionalWeakTable<TranslationUnit, string> mSources =
            new ConditionalWeakTable<TranslationUnit, string>();
    }
}
