namespace ViewSync.UI
{
    /// <summary>
    /// The UI languages TextLibrary switches between. The settings XML stores them by name.
    /// </summary>
    public enum ViewSyncLanguage
    {
        ENGLISH,
        HUNGARIAN,
        UKRAINIAN,
        RUSSIAN,
        FRENCH,
        SPANISH,
        GERMAN,
        CHINESE_MANDARIN,
        CHINESE_TRADITIONAL,
        ITALIAN,
        BELARUSIAN,
        JAPANESE
    }
}
