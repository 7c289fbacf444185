/*
 * The local dialog-assist start (--local-dialog-assist <token>), kept only as a guard: a packaged
 * (Store) install refuses it with exit code 2, and an unpackaged one answers 1, since the assist is
 * retired like the admin auto-start switches in WinAutoStartService.
 */
namespace Hidden.Windows;

public static class WindowAssist
{
    public static int RunLocal(bool packaged, string[] args) => packaged ? 2 : 1;
}
