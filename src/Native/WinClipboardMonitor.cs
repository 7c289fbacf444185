/*
 * Polls the Windows clipboard sequence number every 350 ms on a background task. When the number
 * changes while realtime clients are connected, it broadcasts the change's kind, sensitivity flag
 * and file size through the UDP server. Start resets the baseline and launches the loop, Stop
 * cancels it and waits briefly, and Dispose stops it for good. Changes made during a sync write,
 * or matching a sync-origin sequence, are skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HiddenPadWin.Core;

namespace HiddenPadWin.Native
{
public sealed class WinClipboardMonitor : IDisposable
{
    private readonly WinClipboardService _clipboard;
    private readonly UdpRealtimeServer   _udpServer;
    private CancellationTokenSource?     _cts;
    private Task?                        _loopTask;
    private uint   _lastSeq;
    private volatile bool _disposed;

    public WinClipboardMonitor(WinClipboardService clipboard, UdpRealtimeServer udpServer)
    {
        _clipboard = clipboard;
        _udpServer = udpServer;
        _lastSeq   = Win32Native.GetClipboardSequenceNumber();
    }

    public void Start()
    {
        if (_disposed) return;
        Stop();
        // Resetting the baseline here means changes made while stopped are not reported after a
        // restart.
        _lastSeq  = Win32Native.GetClipboardSequenceNumber();
        _cts      = new CancellationTokenSource();
        var ct    = _cts.Token;
        _loopTask = Task.Run(() => LoopAsync(ct), ct);
    }

    public void Stop()
    {
        var c = Interlocked.Exchange(ref _cts, null);
        if (c != null)
        {
            try { c.Cancel(); } catch { /* ignored */ }
            // Waits at most 300 ms, so the loop may still be finishing its current pass after Stop
            // returns.
            try { _loopTask?.Wait(300); } catch { /* ignored */ }
            c.Dispose();
        }
        _loopTask = null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try   { await Task.Delay(350, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // This runs before the sequence is read, so _lastSeq is not advanced. A change made
            // with no clients connected is reported once a client connects, because the newest
            // sequence still differs from _lastSeq.
            if (!_udpServer.HasActiveClients) continue;
            if (_clipboard.IsSyncWriteInProgress) continue;

            uint seq = Win32Native.GetClipboardSequenceNumber();
            if (seq == _lastSeq) continue;
            // The sequence is recorded before the sync-origin check, so a sync-written change is
            // skipped once rather than re-examined on every tick.
            _lastSeq = seq;

            if (_clipboard.IsSyncOriginSequence(seq)) continue;

            try
            {
                var (changeCount, kindByte, sensitiveByte, fileSz) = _clipboard.InspectSignalMetadata();
                uint cc = (uint)changeCount;
                if (_clipboard.IsSyncOriginSequence(cc)) continue;  // second check with fresh seq
                _udpServer.BroadcastClipboardChanged(
                    seq:               cc,
                    kind:              kindByte,
                    isSensitive:       sensitiveByte,
                    fileSizeBytes:     fileSz);
            }
            catch { /* clipboard busy etc. — skip */ }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
}
