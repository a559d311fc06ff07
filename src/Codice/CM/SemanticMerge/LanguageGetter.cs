using System;
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The semantic language of a file by its extension. An extension with no parser of its own
    /// is External when externalparsers.conf names a parser for it, else None (plain text).
    /// </summary>
    public static class LanguageGetter
    {
        public static Language GetLanguage(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return Language.None;

            Language result;
            if (mLanguages.TryGetValue(extension, out result))
                return result;

            return HasExternalParser(extension) ? Language.External : Language.None;
        }

        static bool HasExternalParser(string extension)
        {
            try
            {
                return !string.IsNullOrEmpty(SemanticParserCache.GetParserPath(extension));
            }
            catch (Exception)
            {
                return false;
            }
        }

        static readonly Dictionary<string, Language> mLanguages =
            new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase)
            {
                { ".cs", Language.CSharp },
                { ".vb", Language.VB },
                { ".java", Language.Java },
                { ".c", Language.C },
                { ".h", Language.C },
                { ".cpp", Language.CPlusPlus },
                { ".cc", Language.CPlusPlus },
                { ".cxx", Language.CPlusPlus },
                { ".hpp", Language.CPlusPlus },
                { ".hh", Language.CPlusPlus },
                { ".hxx", Language.CPlusPlus },
                { ".php", Language.PHP }
            };
    }
}
