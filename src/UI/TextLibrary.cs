/*
 * Switches the add-in's display language and looks up translated strings. SetLanguage sets both
 * the current culture and the UI culture of the calling thread, then records the choice in
 * SelectedLanguage, which the language command later saves to settings. Text instances wrap a
 * resource manager and resolve a key against whatever UI culture is current at call time.
 * SetLanguage must therefore run before text is fetched for the new language to show.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using ViewSync;

namespace ViewSync.UI
{
    class TextLibrary
    {
        private ComponentResourceManager m_Resources;
        /// <summary>
        /// Static and shared by all instances; holds whatever value SetLanguage last received,
        /// including one that fell through to the English default.
        /// </summary>
        internal static ViewSyncLanguage SelectedLanguage;

        internal static void SetLanguage(ViewSyncLanguage language)
        {
            switch (language)
            {
                case ViewSyncLanguage.ENGLISH:
                    // Setting CurrentCulture also changes number and date formatting on this
                    // thread, not only translated text.
                    CultureInfo.CurrentCulture = new CultureInfo("en");
                    CultureInfo.CurrentUICulture = new CultureInfo("en");
                    break;
                case ViewSyncLanguage.HUNGARIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("hu");
                    CultureInfo.CurrentUICulture = new CultureInfo("hu");
                    break;
                case ViewSyncLanguage.UKRAINIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("uk");
                    CultureInfo.CurrentUICulture = new CultureInfo("uk");
                    break;
                case ViewSyncLanguage.RUSSIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("ru");
                    CultureInfo.CurrentUICulture = new CultureInfo("ru");
                    break;
                case ViewSyncLanguage.FRENCH:
                    CultureInfo.CurrentCulture = new CultureInfo("fr");
                    CultureInfo.CurrentUICulture = new CultureInfo("fr");
                    break;
                case ViewSyncLanguage.SPANISH:
                    CultureInfo.CurrentCulture = new CultureInfo("es");
                    CultureInfo.CurrentUICulture = new CultureInfo("es");
                    break;
                case ViewSyncLanguage.GERMAN:
                    CultureInfo.CurrentCulture = new CultureInfo("de");
                    CultureInfo.CurrentUICulture = new CultureInfo("de");
                    break;
                case ViewSyncLanguage.CHINESE_MANDARIN:
                    CultureInfo.CurrentCulture = new CultureInfo("zh-Hans");
                    CultureInfo.CurrentUICulture = new CultureInfo("zh-Hans");
                    break;
                case ViewSyncLanguage.CHINESE_TRADITIONAL:
                    CultureInfo.CurrentCulture = new CultureInfo("zh-Hant");
                    CultureInfo.CurrentUICulture = new CultureInfo("zh-Hant");
                    break;
                case ViewSyncLanguage.ITALIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("it");
                    CultureInfo.CurrentUICulture = new CultureInfo("it");
                    break;
                case ViewSyncLanguage.BELARUSIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("be");
                    CultureInfo.CurrentUICulture = new CultureInfo("be");
                    break;
                case ViewSyncLanguage.JAPANESE:
                    CultureInfo.CurrentCulture = new CultureInfo("ja");
                    CultureInfo.CurrentUICulture = new CultureInfo("ja");
                    break;
                // Any unlisted value falls back to English culture, yet SelectedLanguage still
                // stores the value passed in.
                default:
                    CultureInfo.CurrentCulture = new CultureInfo("en");
                    CultureInfo.CurrentUICulture = new CultureInfo("en");
                    break;
            }
            SelectedLanguage = language;
        }

        internal TextLibrary(ref ComponentResourceManager resources)
        {
            // Only the reference is kept; passing by ref does not let this instance change the
            // caller's variable later.
            m_Resources = resources;
        }

        internal String Text(String str_Keyword)
        {
            // ResourceManager returns null for an unknown key, so callers may receive null rather
            // than an exception.
            return m_Resources.GetString(str_Keyword);
        }
    }
}
