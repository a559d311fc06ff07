/*
 * Looks up localized differences messages. The translator is built lazily from the "differences"
 * localization file for the most recently set language, and the enum name is used when a text is
 * missing or empty.
 */
using Codice.Utils;

namespace Codice.CM.Client.Differences
{
    public static class DifferencesLocalization
    {
        /// <summary>
        /// Dropping the cached translator makes the next GetString rebuild it for the new language.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
        }

        /// <summary>
        /// Formats the looked-up text with args. Placeholders beyond the supplied args make
        /// string.Format throw.
        /// </summary>
        public static string GetString(Name name, params object[] args)
        {
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            string result = GetTranslator("differences", mLanguage).Translate(name);

            return string.IsNullOrEmpty(result) ? name.ToString() : result;
        }

        static LocalizationTranslator<Name> GetTranslator(
            string fileName,
            string culture)
        {
            // Built on first use and then reused until SetLanguage clears it.
            if (mTranslator == null)
                mTranslator = LocalizationTranslator<Name>.BuildFromLocalizationFile(fileName, culture);

            return mTranslator;
        }

        static string mLanguage;
        static LocalizationTranslator<Name> mTranslator;

        // Name IS used in the Localization *XML files, do NOT change it here!!
        public enum Name
        {
            Diff,
            BasePosition,
            CompPosition,
            OldData,
            NewData,
            Type,
            NullBaseFile,
            NullCompareFile,
            DiffNotSolutionFound,
            NotValidFileConflictType,
            NullFilePath,
            NullFileHash,
            InvalidDifferenceType,
            TooManyDifferences,
            NotDefinedFSProtection
        }
    }
}
