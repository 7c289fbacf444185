/*
 * The pairing window's LanguageManager alias points here. The UI chooses each text inline from
 * CompanionRuntime.IsChinese, so nothing calls into this class.
 */
namespace HiddenPadWin.Localization;

public static class LocalizationManager
{
}
