/*
 * Applies one language to three localization components: the common Localization first, then
 * CommonTypesLocalization and CommonLocalization.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class InitServerLocalization
    {
        public static void FromLanguage(string language)
        {
            Codice.CM.Common.Localization.Init(language);
            CommonTypesLocalization.SetLanguage(language);
            CommonLocalization.SetLanguage(language);
        }
    }
}
