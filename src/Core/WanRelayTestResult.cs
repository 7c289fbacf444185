namespace HiddenPadWin.Core;

/// <summary>Relay 连通性探测结果。</summary>
public sealed record WanRelayTestResult(bool Ok, int LatencyMs, string Message);
