/*
 * Loads enum-keyed strings from text files named fileName.culture.txt and keeps two dictionaries:
 * the requested culture and an English fallback. TryTranslate looks in the culture dictionary
 * first, then in the English one. FromTxt parses a file in which a line beginning with "== "
 * (after leading whitespace) starts a new key and the lines below it form that key's text. Update
 * merges another translator's entries into this one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Codice.LogWrapper;
namespace Codice.Utils
{
    public class LocalizationTranslator<T> where T : Enum
    {
         public static LocalizationTranslator<T> BuildFromLocalizationFile(
             string fileName, string culture)
         {
             return BuildFromLocalizationFileOnDir(
                 LocalizationDirectory.Get(), fileName, culture);
         }
 
         /// <summary>
         /// Culture "en" needs only one file. For any other culture whose file exists, the English
         /// file is loaded as a second, fallback dictionary. If the culture's file is missing, the
         /// English file becomes the only dictionary. If culture is "en" and its file is missing,
         /// the result is an empty translator.
         /// </summary>
         public static LocalizationTranslator<T> BuildFromLocalizationFileOnDir(
             string localizationDirPath, string fileName, string culture)
         {
             bool bIsDefaultCulture = culture == DEFAULT_CULTURE;
             // Passed to FromTxt as bLogExceptions, so keys that fail to parse are logged only for
             // the "en" and "es" cultures.
             bool bUseStringReplaceLogic = culture == DEFAULT_CULTURE || culture == DEFAULT_CULTURE_ES;
             
             string localizationFile = GetLocalizationFileOnDir(
                 localizationDirPath, fileName, culture);
 
             if (!File.Exists(localizationFile))
             {
                 mLog.DebugFormat("Unable to find localization file: '{0}'",
                     localizationFile);
 
                 if (bIsDefaultCulture)
                     return new LocalizationTranslator<T>(
                         new Dictionary<T, string>(0),
                         null);
                 
                 // For example, culture "fr" with no messages.fr.txt reads messages.en.txt
                 // instead. If that file is also missing, GetTranslationsFromFile returns an empty
                 // dictionary.
                 localizationFile = GetLocalizationFileOnDir(
                     localizationDirPath, fileName, DEFAULT_CULTURE);
 
                 bIsDefaultCulture = true;
             }
 
             Dictionary<T, string> translations = FromTxt.GetTranslationsFromFile(localizationFile, bUseStringReplaceLogic);
 
             if (bIsDefaultCulture)
                 return new LocalizationTranslator<T>(translations, null);
 
             localizationFile = GetLocalizationFileOnDir(
                 localizationDirPath, fileName, DEFAULT_CULTURE);
 
             Dictionary<T, string> enTranslations = FromTxt.GetTranslationsFromFile(localizationFile, bUseStringReplaceLogic);
 
             return new LocalizationTranslator<T>(translations, enTranslations);
         }
 
         public static LocalizationTranslator<T> BuildFromInMemoryTranslations(
             Dictionary<T, string> currentCultureTranslations,
             Dictionary<T, string> defaultEnCultureTranslations)
         {
             // Reference equality: passing the same dictionary twice, or two nulls, yields a
             // single primary dictionary. The constructor then turns a null into an empty
             // dictionary.
             if (currentCultureTranslations == defaultEnCultureTranslations)
                 return new LocalizationTranslator<T>(currentCultureTranslations, null);
 
             // With no current-culture dictionary, the English one becomes the primary dictionary,
             // not a fallback.
             if (currentCultureTranslations == null)
                 return new LocalizationTranslator<T>(defaultEnCultureTranslations, null);
             
             return new LocalizationTranslator<T>(currentCultureTranslations, defaultEnCultureTranslations);
         }
 
         public bool IsEmpty
         {
             get
             {
                 // The constructor guarantees that neither dictionary is null, so no null check is
                 // needed here.
                 return mTranslations.Count == 0 && mEnTranslations.Count == 0;
             }
         }
 
         /// <summary>
         /// A key missing from both dictionaries gives an empty string, not an exception.
         /// </summary>
         public string Translate(T name)
         {
             string message;
             if (!TryTranslate(name, out message))
                 return string.Empty;
 
             return message;
         }
 
         public bool TryTranslate(T name, out string message)
         {
             if (mTranslations.TryGetValue(name, out message))
                 return true;
 
             return mEnTranslations.TryGetValue(name, out message);
         }
 
         public static string GetLocalizationFile(string fileName, string culture)
         {
             return GetLocalizationFileOnDir(
                 LocalizationDirectory.Get(), fileName, culture);
         }
 
         /// <summary>
         /// Copies the other translator's entries into this one, overwriting keys that already
         /// exist. The dictionaries are stored by reference, so any dictionary passed in through
         /// BuildFromInMemoryTranslations is changed too.
         /// </summary>
         internal void Update(LocalizationTranslator<T> translator)
         {
             UpdateTranslations(
                 translator.mTranslations,
                 mTranslations);
 
             UpdateTranslations(
                 translator.mEnTranslations,
                 mEnTranslations);
         }
 
         /// <summary>
         /// Replaces null dictionaries with empty ones, so TryTranslate and IsEmpty never meet
         /// null.
         /// </summary>
         LocalizationTranslator(
             Dictionary<T, string> translations,
             Dictionary<T, string> enTranslations)
         {
             mTranslations = translations != null ?
                 translations : new Dictionary<T, string>(0);
 
             mEnTranslations = enTranslations != null ?
                 enTranslations : new Dictionary<T, string>(0);            
         }
 
         static void UpdateTranslations(
             Dictionary<T, string> source,
             Dictionary<T, string> destination)
         {
             foreach (KeyValuePair<T, string> translation in source)
             {
                 destination[translation.Key] = translation.Value;
             }
         }
 
         static string GetLocalizationFileOnDir(
             string localizationDirPath, string fileName, string culture)
         {
             // For example, ("dir", "messages", "es") gives dir/messages.es.txt, joined with the
             // platform's separator.
             return Path.Combine(
                 localizationDirPath,
                 fileName + "." + culture + ".txt");
         }
 
         readonly Dictionary<T, string> mTranslations;
         readonly Dictionary<T, string> mEnTranslations;
 
         const string DEFAULT_CULTURE = "en";
         const string DEFAULT_CULTURE_ES = "es";
         
         static readonly ILog mLog = LogManager.GetLogger("LocalizationTranslator");

         public static class FromTxt
         {
             /// <summary>
             /// A missing file gives an empty dictionary. Otherwise each key line of the form "==
             /// NAME ==" collects the lines that follow until the next key line or the end of the
             /// file. Bad or duplicate keys are skipped, and are logged only when bLogExceptions is
             /// set.
             /// </summary>
             public static Dictionary<T, string> GetTranslationsFromFile(string file, bool bLogExceptions)
             {
                 Dictionary<T, string> translations = new Dictionary<T, string>();
 
                 if (!File.Exists(file))
                     return translations;
 
                 Dictionary<string, object> valuesByName = BuildValuesByName();
 
                 FileStream fStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                 const string KEY_MARK = "== ";
 
                 string currentKey = string.Empty;
                 try
                 {
                     StringBuilder currentText = new StringBuilder();
                     using (StreamReader reader = new StreamReader(fStream))
                     {
                         string line;
                         while ((line = reader.ReadLine()) != null)
                         {
                             // Lines that are not key lines are buffered with AppendLine; their
                             // line breaks are trimmed from the end in AddKey.
                             if (!line.TrimStart().StartsWith(KEY_MARK))
                             {
                                 currentText.AppendLine(line);
                                 continue;
                             }
 
                             if (!string.IsNullOrEmpty(currentKey))
                             {
                                 AddKey(translations, valuesByName, currentKey, currentText, bLogExceptions);
 
                                 // The buffer is cleared only after the previous key has been
                                 // stored, so each key gets just its own lines.
                                 currentText.Length = 0;
                             }
 
                             currentKey = GetKey(line);
                         }
 
                         // Flushes the last key, since no following key line triggers it. A file
                         // with no key line at all leaves currentKey empty; parsing then fails
                         // inside AddKey and nothing is added.
                         AddKey(translations, valuesByName, currentKey, currentText, bLogExceptions);
                     }
                 }
                 finally
                 {
                     fStream.Close();
                 }
                 return translations;
             }
 
             static void AddKey(
                 Dictionary<T, string> translations, Dictionary<string, object> valuesByName,
                 string key, StringBuilder currentText, bool bLogExceptions)
             {
                 try
                 {
                     // Dictionary.Add throws on a repeated key, so the first occurrence wins. An
                     // unknown name makes ParseKey throw; both cases end in the catch block.
                     translations.Add(
                         ParseKey(valuesByName, key),
                         currentText.ToString().TrimEnd(new[] { '\n', '\r' }));
                 }
                 catch (Exception e)
                 {
                     if (!bLogExceptions)
                         return;
                     mLog.ErrorFormat("Unable to add localization key: '{0}': {1}", key, e.Message);
                     mLog.DebugFormat("StackTrace: {0}", e.StackTrace);
                 }
             }
 
             /// <summary>
             /// Exact, ordinal name matches come from the prebuilt dictionary. Anything else goes
             /// to Enum.Parse, which is case-sensitive here and also accepts numeric strings and
             /// comma-separated names.
             /// </summary>
             static T ParseKey(Dictionary<string, object> valuesByName, string key)
             {
                 object value;
 
                 return valuesByName.TryGetValue(key, out value) ?
                     (T) value : (T) Enum.Parse(typeof(T), key, false);
             }
 
             static string GetKey(string line)
             {
                 // A line of six characters or fewer, such as "== ==", yields an empty key.
                 if (line.Length <= KEY_MIN_LENGTH)
                     return string.Empty;
 
                 // Removes three characters from each end of the raw line, so "== HELLO =="
                 // (length 11) gives Substring(3, 5) = "HELLO".
                 return line.Substring(3, line.Length - KEY_MIN_LENGTH);
             }
 
             /// <summary>
             /// Maps each declared enum name to its value, pairing the two arrays by index.
             /// </summary>
             static Dictionary<string, object> BuildValuesByName()
             {
                 string[] names = Enum.GetNames(typeof(T));
                 Array values = Enum.GetValues(typeof(T));
 
                 Dictionary<string, object> result = new Dictionary<string, object>(names.Length, StringComparer.Ordinal);
 
                 for (int i = 0; i < names.Length; i++)
                     result[names[i]] = values.GetValue(i);
 
                 return result;
             }
 
             const int KEY_MIN_LENGTH = 6;
         }
     }
}
