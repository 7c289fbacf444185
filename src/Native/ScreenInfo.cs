/*
 * One monitor as the capture service lists it: a 1-based id, its enumeration index, a name, its
 * pixel size and desktop origin, its DPI scale and whether it is the primary display.
 */
namespace HiddenPadWin.Native;

public sealed record ScreenInfo(
    uint DisplayId,
    int Index,
    string Name,
    int Width,
    int Height,
    int OriginX,
    int OriginY,
    double DevicePixelRatio,
    bool IsMain);
