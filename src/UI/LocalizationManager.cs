/*
 * The pairing window's LanguageManager alias points here. The UI chooses each text inline from
 * CompanionRuntime.IsChinese, so this holds only that choice.
 */
namespace HiddenPadWin.Localization;

public static class LocalizationManager
{
    /// <summary>The Chinese text when the UI language is Chinese, else the English one.</summary>
    public static string Text(bool chinese, string english, string zh) => chinese ? zh : english;
}
