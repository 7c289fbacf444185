/*
 * The companion's UI preferences, stored by CompanionRuntime as ui_prefs.json in the data
 * directory. The first run follows the system language; mDNS and hide-to-tray start on.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace HiddenPadWin.UI;

public sealed class CompanionUiPrefs
{
    [JsonPropertyName("language")]
    public string Language { get; set; } = CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh" : "en";

    [JsonPropertyName("hide_to_tray_on_close")]
    public bool HideToTrayOnClose { get; set; } = true;

    [JsonPropertyName("mdns_enabled")]
    public bool MdnsEnabled { get; set; } = true;
}
