namespace HiddenPadWin.Native;

/// <summary>How many of the events handed to SendInput were inserted.</summary>
public enum WinSendInputVerdict
{
    Succeeded,
    Partial,
    Failed,
}
