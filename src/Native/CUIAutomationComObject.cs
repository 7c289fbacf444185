using System.Runtime.InteropServices;

namespace HiddenPadWin.Native;

/// <summary>UI Automation 的 COM 类（CUIAutomation），由 WinCursorTerrainProbe 转换为其 IUIAutomation 使用。</summary>
[ComImport]
[Guid("FF48DBA4-60EF-4201-AA87-54103EEF594E")]
internal class CUIAutomationComObject
{
}
