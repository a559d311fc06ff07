/*
 * Resolves display text for Name keys through a single cached translator, built lazily on first
 * lookup for the stored language. The translator starts from built-in tables and, when the
 * localization directory exists, also takes in that directory's "commontypes" file. SetLanguage
 * stores the language and drops the cache, so the next lookup rebuilds it. Empty translations fall
 * back to the enum member's own name.
 */
using System;
using System.Globalization;
using System.IO;
using System.Resources;

using Codice.Utils;

namespace Codice.CM.Common
{
    public partial class CommonTypesLocalization
    {
        /// <summary>
        /// Clearing the cache is what makes the new language take effect; the rebuild happens on
        /// the next lookup.
        /// </summary>
        public static void SetLanguage(string language)
        {
            mLanguage = language;
            mTranslator = null;
        }

        public static string GetString(Name name, params object[] args)
        {
            // Placeholders in the translated text must fit args, or string.Format throws
            // FormatException.
            return string.Format(GetString(name), args);
        }

        public static string GetString(Name name)
        {
            string translatedValue = GetTranslation(name);
            if (!string.IsNullOrEmpty(translatedValue))
            {
                return translatedValue;
            }

            // Null or empty translations yield the member name itself, so missing entries still
            // show readable text.
            return name.ToString();
        }

        public static Name ConvertLegacyResxKeyToName(string oldKey)
        {
            // RESX generated Class Properties from .resx file, replaces "_" for empty, and
            // capitalize letters matching the ones between "_".
            // Localizations are all Title case without "_" thanks to ToTitleCase call.
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Following the note above, "error_message" is lowercased, title-cased to
            // "Error_Message", then becomes "ErrorMessage".
            string newEnumKey = culture.TextInfo.ToTitleCase(
                oldKey.ToLower(culture)).Replace("_", string.Empty);

            // Matching is case-sensitive; a key with no matching member throws ArgumentException.
            return (Name)Enum.Parse(typeof(Name), newEnumKey, false);
        }

        static string GetTranslation(Name name)
        {
            return GetTranslator("commontypes", mLanguage).Translate(name);
        }

        static LocalizationTranslator<Name> GetTranslator(string fileName, string culture)
        {
            // The culture argument is only read when the cache is empty.
            if (mTranslator == null)
            {
                mTranslator = BuildTranslator(culture);
            }

            return mTranslator;
        }

        static LocalizationTranslator<Name> BuildTranslator(string language)
        {
            LocalizationTranslator<Name> translator = BuildFromMemmory(language);

            string localizationDir = LocalizationDirectory.Get();
            if (!Directory.Exists(localizationDir))
            {
                return translator;
            }

            LocalizationTranslator<Name> onDiskTranslator =
                LocalizationTranslator<Name>.BuildFromLocalizationFileOnDir(
                    localizationDir, "commontypes", language);

            translator.Update(onDiskTranslator);

            return translator;
        }

        static LocalizationTranslator<Name> BuildFromMemmory(string language)
        {
            // Any casing of "es" selects Spanish with English passed as the second table; null,
            // empty or other codes get English alone.
            if (!string.IsNullOrEmpty(language) &&
                language.Equals("es", StringComparison.OrdinalIgnoreCase))
            {
                return LocalizationTranslator<Name>.BuildFromInMemoryTranslations(
                    GetSpanishTranslations(), GetEnglishTranslations());
            }

            return LocalizationTranslator<Name>.BuildFromInMemoryTranslations(
                GetEnglishTranslations(), null);
        }

        static string mLanguage;

        static LocalizationTranslator<Name> mTranslator;
    }
}
