using System.IO;

namespace Codice.Utils
{
    /// <summary>
    /// The folder of the translation files ("&lt;name&gt;.&lt;culture&gt;.txt"): "localization"
    /// beside the program. It may not exist; the translators then use their built-in texts.
    /// </summary>
    public static class LocalizationDirectory
    {
        public static string Get()
        {
            return Path.Combine(ApplicationLocation.GetAppPath(), LOCALIZATION_FOLDER_NAME);
        }

        const string LOCALIZATION_FOLDER_NAME = "localization";
    }
}
