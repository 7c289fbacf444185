namespace HiddenPadWin.Native;

/// <summary>
/// One monitor's desktop rectangle in physical pixels, its DPI and the cursor scale derived from it.
/// </summary>
public sealed record DisplayCursorMetrics(int Left, int Top, int Right, int Bottom, int Dpi, double EffectiveScale);
