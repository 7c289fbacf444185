/*
 * Answers two kinds of UI Automation questions on a dedicated MTA worker thread. The first is what
 * cursor terrain lies under a pointer position. The second is which interactive element rectangles
 * lie inside a region around a window. Callers post requests through ScheduleProbe and
 * ScheduleUiaFieldScan, which write single-slot state under _reqLock and signal an AutoResetEvent;
 * MtaLoop then takes at most one request per pass, field scans first. Motion probes are throttled
 * by an interval that grows with probe cost, and a settle path runs the latest scheduled point
 * once the pointer rests, unless cancelled. Results carry their request's epoch and go to
 * callbacks on the worker thread unless the epoch moved on or a newer schedule made them too old
 * or too far off.
 */
using System.Runtime.InteropServices;
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

/// <summary>
/// 光标地形探测：光标移动时异步询问光标下元素的可交互性。
/// 探测在 MTA 线程上执行；主窗口不阻塞。
/// </summary>
internal sealed partial class WinCursorTerrainProbe : IDisposable
{
    /// <summary>
    /// Immutable snapshot of one motion probe. Epoch is copied from _epoch at schedule time so the
    /// worker can compare it when the result arrives. RequestedMs is the caller's timestamp and is
    /// later subtracted from Environment.TickCount64 values, so callers must pass times from that
    /// same clock.
    /// </summary>
    private readonly record struct ProbeRequest(
        Win32Native.POINT Point,
        byte EdgeMask,
        MRCursorTerrainKind CursorKind,
        long RequestedMs,
        long Epoch,
        double EffectiveScale);

    private readonly Thread _workerThread;
    /// <summary>
    /// AutoResetEvent releases one waiter per Set and remembers at most one Set while nobody waits,
    /// so several quick schedules collapse into a single wake-up of the worker.
    /// </summary>
    private readonly AutoResetEvent _workEvent = new(false);
    /// <summary>
    /// Guards every request field below that both the caller threads and the worker thread touch:
    /// _pending, _lastScheduled, _hasSettlePending, _lastRunMs, _epoch, _currentMinIntervalMs,
    /// _pendingFieldScan and _onFieldSnapshot.
    /// </summary>
    private readonly object _reqLock = new();
    /// <summary>
    /// Invoked on the worker thread outside the lock with the hit kind, the request's edge mask,
    /// the element key, the probed point, the completion tick and the request's scale.
    /// </summary>
    private readonly Action<MRCursorTerrainKind, byte, ulong, Win32Native.POINT, long, double> _onResult;
    /// <summary>
    /// Request that may run on the worker's next pass; set only when the throttle window had
    /// already passed at schedule time. It is a single slot, so a newer runnable request overwrites
    /// an older one that was not yet taken.
    /// </summary>
    private ProbeRequest? _pending;
    /// <summary>
    /// 最近一次调度的探测请求快照（点 + 边缘掩码 + 光标种类 + 绝对时间戳 + epoch + 缩放）。
    /// 仅在 _reqLock 保护下读写，作为"尾沿结算"的目标值，避免旧点探测结果覆盖后续动线。
    /// </summary>
    private ProbeRequest _lastScheduled;
    /// <summary>
    /// true 表示存在一次尚未执行的 UIA 探测诉求：要么在 _pending（上一次间隔未过被跳过），要么
    /// 等待第二段节流窗口到期后执行。用于保证每次调度必然落地。
    /// </summary>
    private bool _hasSettlePending;
    /// <summary>
    /// Tick at which the worker last took a motion probe; both throttle checks measure the adaptive
    /// interval from this value.
    /// </summary>
    private long _lastRunMs;
    /// <summary>
    /// 递增 epoch；每次 <see cref="CancelPending"/> 或 <see cref="AdvanceEpoch"/> 时递增，MTA 侧读到的结果
    /// 若 requestEpoch != 当前 epoch 则丢弃，避免旧探测结果回写污染 UI。
    /// </summary>
    private long _epoch;
    /// <summary>自适应探测间隔（毫秒，单调；由 Environment.TickCount64 读取）。</summary>
    private long _currentMinIntervalMs = BaseMotionMinIntervalMs;
    /// <summary>
    /// Both flags are volatile because the worker and the callbacks read them without taking
    /// _reqLock.
    /// </summary>
    private volatile bool _enabled;
    private volatile bool _disposed;
    /// <summary>
    /// Passed to InspectPoint so elements belonging to this process report no key.
    /// </summary>
    private readonly int _selfProcessId = Environment.ProcessId;
    /// <summary>
    /// Single-slot field scan request; a newer ScheduleUiaFieldScan replaces an unprocessed older
    /// one.
    /// </summary>
    private FieldScanRequest? _pendingFieldScan;
    private Action<WinLocalTerrainSnapshot>? _onFieldSnapshot;

    /// <summary>
    /// Starting and minimum interval between motion probes, in milliseconds; restored by
    /// CancelPending and whenever a probe finishes within SlowUiaThresholdMs.
    /// </summary>
    internal const long BaseMotionMinIntervalMs = 18;
    /// <summary>链式 UIA 自适应间隔的上限，防止重负荷应用把交互优先级彻底压住。</summary>
    internal const long MaxMotionMinIntervalMs = 120;
    /// <summary>探测本身若已接近交互尺度，下一次探测按该次耗时按比例放缓。</summary>
    internal const long SlowUiaThresholdMs = 12;
    /// <summary>将最近一次脏点视为“等指针落位后再探测”的延迟上限；过长会让动态材质长期停在旧语义。</summary>
    internal const long SettleDelayMs = 36;
    /// <summary>
    /// 旧结果不得在调度后无限期回写；也不得在光标已明显远离原点时回填动态材质。
    /// 该上限只约束“旧结果 + 已有更新位置”的组合，不让稳定动线反复丢弃自己。
    /// </summary>
    internal const long MaxProbeAgeMs = 160;
    /// <summary>
    /// 交互语义可以抵抗一段真实光标漂移，但误差不能超过二级菜单等控件的可命中宽度。按有效缩放比例换算。
    /// </summary>
    private const double InteractiveStaleDriftLogicalPx = 120.0;
    /// <summary>
    /// Allowed drift for results without an interactive hit, smaller than the interactive limit;
    /// both limits are multiplied by the clamped effective scale in ShouldDropStaleResult.
    /// </summary>
    private const double BlankStaleDriftLogicalPx = 64.0;

    /// <summary>
    /// 设置 UIA 字段扫描结果回调：扫描在 MTA 上执行，结果以
    /// <see cref="WinLocalTerrainSnapshot"/> 在 MTA 线程上交付。
    /// </summary>
    public void SetFieldSnapshotCallback(Action<WinLocalTerrainSnapshot>? cb)
    {
        // Written under the lock so the worker, which copies the callback under the same lock when
        // it takes a scan, sees either the old or the new delegate.
        lock (_reqLock)
            _onFieldSnapshot = cb;
    }

    /// <summary>
    /// Queues one neighbourhood scan. The epoch argument is the caller's own counter and is only
    /// handed back unchanged in the snapshot; it is not compared with _epoch. A scan taken while no
    /// callback is set is discarded by the worker.
    /// </summary>
    public void ScheduleUiaFieldScan(
        nint rootHwnd,
        uint rootPid,
        Win32Native.POINT anchor,
        WinTerrainRect region,
        List<WinTerrainRect> occluders,
        double effectiveScale,
        uint epoch)
    {
        // Requests made while disabled, after disposal or without a window handle are ignored and
        // do not wake the worker.
        if (!_enabled || _disposed || rootHwnd == nint.Zero)
            return;
        lock (_reqLock)
        {
            _pendingFieldScan = new FieldScanRequest(
                rootHwnd, rootPid, anchor, region, occluders, effectiveScale, epoch);
        }

        // Exceptions are swallowed because Dispose may dispose the event concurrently.
        try { _workEvent.Set(); } catch { }
    }

    /// <summary>
    /// The occluder list is stored as a reference, so the worker reads it later on its own thread;
    /// changes the caller makes to that list after scheduling are visible to the scan.
    /// </summary>
    private readonly record struct FieldScanRequest(
        nint RootHwnd,
        uint RootPid,
        Win32Native.POINT Anchor,
        WinTerrainRect Region,
        List<WinTerrainRect> Occluders,
        double EffectiveScale,
        uint Epoch);

    /// <summary>
    /// The worker starts at once but stays idle, because _enabled starts false and the loop waits
    /// without a timeout until SetEnabled(true) and a schedule signal the event.
    /// </summary>
    public WinCursorTerrainProbe(Action<MRCursorTerrainKind, byte, ulong, Win32Native.POINT, long, double> onResult)
    {
        _onResult = onResult;
        _workerThread = new Thread(MtaLoop)
        {
            Name = "HiddenPad-CursorTerrain-MTA",
            IsBackground = true,
        };
        // The apartment state has to be set before Start; afterwards the thread could not be
        // switched to MTA.
        _workerThread.SetApartmentState(ApartmentState.MTA);
        _workerThread.Start();
    }

    /// <summary>根据单次探测耗时计算下一次间隔：快探测保持基础间隔，慢探测拉长下一次间隔。</summary>
    internal static long ComputeAdaptiveIntervalMs(long probeDurationMs)
    {
        // Probes at or under 12 ms keep 18 ms; slower ones get three times their duration, clamped
        // to 18..120. For example 13 ms gives 39 ms, 20 ms gives 60 ms and 50 ms gives 150,
        // clamped to 120.
        if (probeDurationMs <= SlowUiaThresholdMs)
            return BaseMotionMinIntervalMs;
        return Math.Clamp(
            probeDurationMs * 3L,
            BaseMotionMinIntervalMs,
            MaxMotionMinIntervalMs);
    }

    /// <summary>
    /// 探测结果的过期判据：epoch 已变化，或存在更新的调度且结果过旧或指针已漂移过远时丢弃。
    /// </summary>
    internal static bool ShouldDropStaleResult(
        long reqEpoch,
        long curEpoch,
        long probeAgeMs,
        Win32Native.POINT probedPt,
        Win32Native.POINT latestPt,
        bool hasNewerPending,
        double effectiveScale,
        MRCursorTerrainKind hitKind,
        ulong hitKey)
    {
        // A cancel or epoch advance since scheduling always wins, whatever the age or position.
        if (reqEpoch != curEpoch)
            return true;
        // Without a newer schedule this result is still the latest target, so it is kept however
        // old it is or however far the pointer moved.
        if (!hasNewerPending)
            return false;
        if (probeAgeMs > MaxProbeAgeMs)
            return true;
        // Non-finite scales become 1, and the result is clamped to the range 1..4.
        double scale = Math.Clamp(double.IsFinite(effectiveScale) ? effectiveScale : 1.0, 1.0, 4.0);
        // An interactive result needs both a kind and a nonzero key; ElementFromPoint failures and
        // own-process hits carry key 0 and therefore use the tighter blank limit.
        bool stableInteractive = hitKind != MRCursorTerrainKind.None && hitKey != 0;
        double allowedDrift = (stableInteractive
            ? InteractiveStaleDriftLogicalPx
            : BlankStaleDriftLogicalPx) * scale;
        // Straight-line drift in the same units as the points. With scale 1.5, dx 120 and dy 90
        // give 150, which is over the blank limit of 96 but within the interactive limit of 180.
        double dx = latestPt.X - probedPt.X;
        double dy = latestPt.Y - probedPt.Y;
        return Math.Sqrt(dx * dx + dy * dy) > allowedDrift;
    }

    /// <summary>
    /// Disabling cancels all queued work and bumps the epoch. Enabling alone does not wake the
    /// worker; the next schedule call does.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        if (!enabled) CancelPending();
    }

    /// <summary>
    /// 丢弃已排队请求、递增 epoch，并复位间隔窗口（数据可能已变化）。
    /// </summary>
    public void CancelPending()
    {
        lock (_reqLock)
        {
            // Bumping the epoch makes any probe already running on the worker fail the epoch check
            // in ShouldDropStaleResult when it finishes.
            _epoch++;
            _pending = null;
            _pendingFieldScan = null;
            _hasSettlePending = false;
            // The interval is reset because the slowdown measured on earlier content may no longer
            // apply.
            _currentMinIntervalMs = BaseMotionMinIntervalMs;
        }
    }

    /// <summary>
    /// 递增 epoch 并丢弃运动探测的 pending/settle 调度（保留字段扫描请求与自适应间隔）。
    /// </summary>
    public void AdvanceEpoch()
    {
        // The field scan request and the adaptive interval are left untouched here, unlike in
        // CancelPending.
        lock (_reqLock)
        {
            _epoch++;
            _pending = null;
            _hasSettlePending = false;
        }
    }

    /// <summary>
    /// nowMs must come from the Environment.TickCount64 clock, because the worker compares
    /// RequestedMs and _lastRunMs against that clock.
    /// </summary>
    public void ScheduleProbe(Win32Native.POINT pt, byte edgeMask, MRCursorTerrainKind cursorKind, long nowMs, double effectiveScale = 1.0)
    {
        if (!_enabled || _disposed) return;
        bool wake;
        lock (_reqLock)
        {
            // Read before it is set to true below, so it tells whether a settle was already
            // outstanding when this call arrived.
            bool hadPriorPending = _hasSettlePending;
            // Every call becomes the settle target, even when it is not runnable now.
            var req = new ProbeRequest(pt, edgeMask, cursorKind, nowMs, _epoch, effectiveScale);
            _lastScheduled = req;
            _hasSettlePending = true;
            // With an interval of 18 and a last run at 100, a call at 110 only refreshes the
            // settle target, while a call at 118 also fills _pending.
            bool canRunNow = nowMs - _lastRunMs >= _currentMinIntervalMs;
            if (canRunNow)
                _pending = req;
            // 任意一种状态都需要唤醒执行线程：
            // - canRunNow：立刻执行；
            // - hadPriorPending == false：idle 之后第一次探测，需要启动二级节流窗口的倒计时；
            // - hadPriorPending == true 且 canRunNow == false：只是把目标刷新为最新，不需要额外 Set，
            //   已在 WaitOne 上倒计时的线程会读到最新快照，避免重复叫醒。
            wake = canRunNow || !hadPriorPending;
        }
        if (wake)
        {
            try { _workEvent.Set(); } catch { }
        }
    }

    /// <summary>诊断：单次 UIA 点采样（可在 STA 调用）。</summary>
    public static (bool Ok, MRCursorTerrainKind Hit, ulong HitKey) ProbePointOnce(Win32Native.POINT pt)
    {
        // Creates and releases its own automation objects on every call, so it shares no COM state
        // with the worker thread.
        IUIAutomation? uia = null;
        IUIAutomationTreeWalker? walker = null;
        try
        {
            uia = (IUIAutomation)(object)new CUIAutomationComObject();
            uia.get_ControlViewWalker(out walker);
            // selfPid -1 disables the own-process filter. Because a non-None kind is passed,
            // InspectPoint echoes Arrow back on every path, so HitKey is what distinguishes
            // results.
            var (hit, hitKey) = InspectPoint(uia, walker, pt, MRCursorTerrainKind.Arrow, selfPid: -1);
            return (true, hit, hitKey);
        }
        catch
        {
            return (false, MRCursorTerrainKind.None, 0UL);
        }
        finally
        {
            SafeRelease(walker);
            SafeRelease(uia);
        }
    }

    /// <summary>
    /// Worker body: owns the automation object and tree walker for the whole life of the thread,
    /// and is the only code that calls InspectPoint and ScanUiaNeighborhood with them.
    /// </summary>
    private void MtaLoop()
    {
        IUIAutomation? uia = null;
        IUIAutomationTreeWalker? walker = null;
        try
        {
            // A creation failure here is not fatal; each request retries the creation lazily
            // below.
            uia = (IUIAutomation)(object)new CUIAutomationComObject();
            uia.get_ControlViewWalker(out walker);
        }
        catch
        {
            SafeRelease(walker);
            SafeRelease(uia);
            walker = null;
            uia = null;
        }

        try
        {
            // Each pass computes a wait, sleeps, takes at most one request under the lock and then
            // runs it outside the lock.
            while (!_disposed)
            {
                // 三态等待：
                // - 有待执行请求（_pending 或 _pendingFieldScan）：立刻不等（0）进入消费处理分支；
                // - 没有请求但有调度待落地（_hasSettlePending）：按"第二段节流窗口" + "静止结算"两个
                //   上限取较小值后短睡，保证从 idle 起算整个探测链路在 SettleDelayMs 内前移；
                // - 完全 idle：-1 无限等待。
                int waitMs;
                lock (_reqLock)
                {
                    // A queued request while disabled does not count, so a disabled worker falls
                    // through to the infinite wait.
                    if (_enabled && (_pending is not null || _pendingFieldScan is not null))
                    {
                        waitMs = 0;
                    }
                    else if (_enabled && _hasSettlePending)
                    {
                        long now = Environment.TickCount64;
                        // 第二段节流剩余：距离上次执行还差多少到达自适应间隔。
                        long throttleRemain = Math.Max(0, _currentMinIntervalMs - (now - _lastRunMs));
                        // 静止结算剩余：自最近一次调度起至少要等到 SettleDelayMs 才执行。
                        long settleRemain = Math.Max(0, SettleDelayMs - (now - _lastScheduled.RequestedMs));
                        // With interval 18, last run 5 ms ago and last schedule 2 ms ago,
                        // throttleRemain is 13 and settleRemain is 34, so the wait is 13. The
                        // clamp keeps the wait between 1 and 36 ms, so a value of 0 never turns
                        // into a busy spin.
                        waitMs = (int)Math.Clamp(Math.Min(throttleRemain, settleRemain), 1, SettleDelayMs);
                    }
                    else
                    {
                        waitMs = -1;
                    }
                }
                // A signal ends the wait early. A timeout of -1 waits until the next Set.
                if (waitMs != 0)
                {
                    try { _workEvent.WaitOne(waitMs); }
                    catch (ObjectDisposedException) { break; }
                }
                // Returning to the top recomputes the wait; while disabled that wait is infinite.
                if (_disposed || !_enabled) continue;

                FieldScanRequest? reqField = null;
                Action<WinLocalTerrainSnapshot>? fieldCb = null;
                ProbeRequest? req = null;
                lock (_reqLock)
                {
                    // Field scans take priority; a motion request left in _pending makes the next
                    // pass wait 0 and run at once.
                    if (_pendingFieldScan is not null)
                    {
                        reqField = _pendingFieldScan;
                        _pendingFieldScan = null;
                        fieldCb = _onFieldSnapshot;
                    }
                    else if (_pending is not null)
                    {
                        req = _pending;
                        _pending = null;
                        // 显式路径执行的若就是当前 _lastScheduled，则本次即完成结算。
                        // 若 _lastScheduled 已被更新的调度覆盖，该条 settle 分支会读到最新快照继续结算。
                        if (_lastScheduled.RequestedMs == req.Value.RequestedMs
                            && _lastScheduled.Point.X == req.Value.Point.X
                            && _lastScheduled.Point.Y == req.Value.Point.Y)
                        {
                            _hasSettlePending = false;
                        }
                        // The throttle is measured from when a probe is taken, not from when it
                        // finishes.
                        _lastRunMs = Environment.TickCount64;
                    }
                    else if (_hasSettlePending)
                    {
                        // 静止结算路径：必须从 _lastScheduled 取最新位置执行，而不是消费旧 _pending，
                        // 避免跨层结算时仍偷偷消费旧请求。
                        long now = Environment.TickCount64;
                        // Runs once either the throttle window or the settle delay has passed
                        // since the last schedule, matching the shorter of the two waits computed
                        // above. Otherwise nothing is taken, and the loop waits again.
                        if (now - _lastRunMs >= _currentMinIntervalMs
                            || now - _lastScheduled.RequestedMs >= SettleDelayMs)
                        {
                            _hasSettlePending = false;
                            req = _lastScheduled;
                            _lastRunMs = now;
                        }
                    }
                }

                // When scan data was taken with no callback set, this branch is skipped and req is
                // null, so the scan is dropped.
                if (
                    reqField is FieldScanRequest rf
                    && fieldCb is not null)
                {
                    // Retries creation of the automation objects if the start-up attempt failed or
                    // left them unset.
                    if (uia is null)
                    {
                        try
                        {
                            uia = (IUIAutomation)(object)new CUIAutomationComObject();
                            uia.get_ControlViewWalker(out walker);
                        }
                        catch
                        {
                            SafeRelease(walker);
                            SafeRelease(uia);
                            walker = null;
                            uia = null;
                            // The request was already removed from its slot, so a failed creation
                            // drops it.
                            continue;
                        }
                    }

                    try
                    {
                        var cells = WinTerrainFieldScanner.TrimClosest(
                            ScanUiaNeighborhood(uia, walker, rf.RootHwnd, rf.RootPid, rf.Region, rf.Occluders, rf.EffectiveScale),
                            rf.Anchor.X,
                            rf.Anchor.Y);
                        // Rechecked because the scan can take tens of milliseconds, during which
                        // the probe may be disabled or disposed.
                        if (_enabled && !_disposed)
                            fieldCb(new WinLocalTerrainSnapshot(
                                rf.Epoch,
                                rf.RootPid,
                                rf.RootHwnd,
                                rf.Region,
                                rf.Region,
                                Environment.TickCount64,
                                rf.EffectiveScale,
                                cells));
                    }
                    catch
                    {
                        // 字段扫描失败不影响后续请求
                    }

                    // Ends the pass here, so a waiting motion request runs on the next pass.
                    continue;
                }

                // Reached when the settle branch found neither window elapsed yet; the next pass
                // sleeps for the remainder.
                if (req is null) continue;

                if (uia is null)
                {
                    try
                    {
                        uia = (IUIAutomation)(object)new CUIAutomationComObject();
                        uia.get_ControlViewWalker(out walker);
                    }
                    catch
                    {
                        SafeRelease(walker);
                        SafeRelease(uia);
                        walker = null;
                        uia = null;
                        continue;
                    }
                }

                try
                {
                    // The probe's duration is fed into the adaptive interval, and its end time is
                    // reported to the callback.
                    long probeStarted = Environment.TickCount64;
                    var (hit, hitKey) = InspectPoint(uia, walker, req.Value.Point, req.Value.CursorKind, _selfProcessId);
                    long completedAt = Environment.TickCount64;
                    bool stale;
                    lock (_reqLock)
                    {
                        // The next throttle window depends on how slow this element's application
                        // was to answer. Math.Max guards against a negative span.
                        _currentMinIntervalMs = ComputeAdaptiveIntervalMs(
                            Math.Max(0, completedAt - probeStarted));
                        // A newer target exists only if a settle is still outstanding and was
                        // scheduled after this request.
                        bool hasNewerPending = _hasSettlePending
                            && _lastScheduled.RequestedMs > req.Value.RequestedMs;
                        stale = ShouldDropStaleResult(
                            req.Value.Epoch,
                            _epoch,
                            Math.Max(0, completedAt - req.Value.RequestedMs),
                            req.Value.Point,
                            _lastScheduled.Point,
                            hasNewerPending,
                            req.Value.EffectiveScale,
                            hit,
                            hitKey);
                    }
                    // Called outside the lock so a slow or reentrant callback cannot block
                    // schedule calls.
                    if (!stale && _enabled && !_disposed)
                        _onResult(hit, req.Value.EdgeMask, hitKey, req.Value.Point, completedAt, req.Value.EffectiveScale);
                }
                catch
                {
                    // ignore per-request failures
                }
            }
        }
        catch
        {
            // thread exit
        }
        finally
        {
            // The objects belong to this thread only and are released when the loop exits,
            // including after Dispose.
            SafeRelease(walker);
            SafeRelease(uia);
        }
    }

    /// <summary>
    /// Classifies the element at a screen point by walking from the hit element up through at most
    /// six control-view ancestors. The returned key is nonzero when an element was identified, and
    /// 0 for failures, own-process hits and elements outside the size bounds.
    /// </summary>
    private static (MRCursorTerrainKind Hit, ulong HitKey) InspectPoint(
        IUIAutomation uia,
        IUIAutomationTreeWalker? walker,
        Win32Native.POINT pt,
        MRCursorTerrainKind cursorKind,
        int selfPid)
    {
        IUIAutomationElement? el = null;
        try
        {
            // A failed or empty hit test returns the caller's kind with key 0.
            if (uia.ElementFromPoint(pt, out el) != 0 || el is null)
                return (cursorKind, 0UL);

            el.get_CurrentProcessId(out int pid);
            // A positive selfPid filters out this process's own windows; ProbePointOnce passes -1
            // to skip the filter.
            if (selfPid > 0 && pid == selfPid)
                return (cursorKind, 0UL);

            // cur begins as the hit element, which the outer finally releases. owned marks whether
            // cur is a parent obtained during the walk and must be released here.
            IUIAutomationElement cur = el;
            bool owned = false;
            int rootCt = 0;
            try
            {
                // Depths 0 through 5 are inspected, so the walk sees at most six elements.
                for (int depth = 0; depth < 6; depth++)
                {
                    cur.get_CurrentControlType(out int ct);
                    if (depth == 0) rootCt = ct;

                    // A failed IsEnabled read is treated as enabled rather than rejecting the
                    // element.
                    if (cur.get_CurrentIsEnabled(out bool enabled) != 0 || enabled)
                    {
                        // 已知光标种类优先；静态控件角色仅在光标种类未知时补位。
                        if (MapControlType(ct) is { } mapped)
                        {
                            // Known control types return at once, without the size bound, so even
                            // very large buttons or list items get a key.
                            ulong diagnosticKey = ComputeElementKey(cur, pid, ct, requireBoundedSize: false);
                            return (
                                cursorKind is MRCursorTerrainKind.None
                                    ? mapped
                                    : cursorKind,
                                diagnosticKey);
                        }
                        // Other elements count when they expose invoke, selection-item, toggle or
                        // expand-collapse patterns. Containers are excluded, because they would
                        // claim whole windows or documents.
                        if (ct is not (UIA_WindowControlTypeId
                            or UIA_DocumentControlTypeId
                            or UIA_ScrollBarControlTypeId)
                            && SupportsInteractivePattern(cur))
                        {
                            ulong key = ComputeElementKey(cur, pid, ct, requireBoundedSize: true);
                            // An element that fails the size bound yields key 0, and the walk
                            // continues to its parent.
                            if (key != 0UL)
                                return (
                                    cursorKind is MRCursorTerrainKind.None
                                        ? MRCursorTerrainKind.Pointer
                                        : cursorKind,
                                    key);
                        }
                    }

                    // The walk stops at windows, documents and scroll bars, so no ancestor beyond
                    // them is considered.
                    if (ct is UIA_WindowControlTypeId or UIA_DocumentControlTypeId or UIA_ScrollBarControlTypeId) break;
                    if (walker is null || depth >= 5) break;
                    if (walker.GetParentElement(cur, out var parent) != 0) break;
                    if (parent is null) break;
                    // The previous parent is released before being replaced. The hit element
                    // itself never is here, because owned is false on the first step.
                    if (owned) SafeRelease(cur);
                    cur = parent;
                    owned = true;
                }
            }
            finally
            {
                if (owned) SafeRelease(cur);
            }

            // If nothing matched, a None kind returns None with key 0. Any other kind keeps that
            // kind, with a bounded-size key of the original element under its own control type,
            // which may itself be 0.
            return cursorKind is MRCursorTerrainKind.None
                ? (MRCursorTerrainKind.None, 0UL)
                : (cursorKind, ComputeElementKey(el, pid, rootCt, requireBoundedSize: true));
        }
        finally
        {
            SafeRelease(el);
        }
    }

    /// <summary>
    /// Maps directly actionable control types to the pointer kind and text-entry types to the
    /// vertical I-beam. null means the type gives no verdict on its own.
    /// </summary>
    private static MRCursorTerrainKind? MapControlType(int ct) => ct switch
    {
        UIA_ButtonControlTypeId or UIA_CalendarControlTypeId or UIA_CheckBoxControlTypeId or UIA_HyperlinkControlTypeId
            or UIA_ListItemControlTypeId or UIA_MenuItemControlTypeId or UIA_RadioButtonControlTypeId or UIA_SliderControlTypeId
            or UIA_SpinnerControlTypeId or UIA_TabItemControlTypeId or UIA_TreeItemControlTypeId or UIA_ThumbControlTypeId
            or UIA_DataItemControlTypeId or UIA_SplitButtonControlTypeId or UIA_HeaderItemControlTypeId
            or UIA_SemanticZoomControlTypeId or UIA_AppBarControlTypeId => MRCursorTerrainKind.Pointer,
        UIA_ComboBoxControlTypeId or UIA_EditControlTypeId => MRCursorTerrainKind.IBeamVertical,
        _ => null,
    };

    /// <summary>
    /// The pattern checks short-circuit, so later properties are read only when earlier ones are
    /// false.
    /// </summary>
    private static bool SupportsInteractivePattern(IUIAutomationElement el)
    {
        return GetBoolProperty(el, UIA_IsInvokePatternAvailablePropertyId)
            || GetBoolProperty(el, UIA_IsSelectionItemPatternAvailablePropertyId)
            || GetBoolProperty(el, UIA_IsTogglePatternAvailablePropertyId)
            || GetBoolProperty(el, UIA_IsExpandCollapsePatternAvailablePropertyId);
    }

    /// <summary>
    /// A property counts as true only when the call returns S_OK and the value is a boxed true.
    /// Errors, other types and exceptions all give false.
    /// </summary>
    private static bool GetBoolProperty(IUIAutomationElement el, int propertyId)
    {
        try
        {
            return el.GetCurrentPropertyValue(propertyId, out var value) == 0
                && value is bool b
                && b;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hashes process id, control type, quantised bounds and up to 64 label characters with 64-bit
    /// FNV-1a, so the same element tends to give the same key from probe to probe.
    /// </summary>
    private static ulong ComputeElementKey(IUIAutomationElement el, int pid, int controlType, bool requireBoundedSize)
    {
        double x = 0, y = 0, width = 0, height = 0;
        bool haveRect = false;
        try
        {
            // The bounding rectangle arrives as a four-element double array of left, top, width
            // and height.
            if (el.GetCurrentPropertyValue(UIA_BoundingRectanglePropertyId, out var value) == 0
                && value is double[] rect
                && rect.Length == 4)
            {
                x = rect[0];
                y = rect[1];
                width = rect[2];
                height = rect[3];
                haveRect = double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(width) && double.IsFinite(height);
            }
        }
        catch
        {
        }

        if (requireBoundedSize)
        {
            // Bounds are in unscaled pixels here. A 200 by 30 button passes; a 1400-wide strip or
            // an element without a readable rectangle returns 0.
            if (!haveRect || width < 6 || height < 6 || width > 1200 || height > 320) return 0UL;
        }

        // The FNV-1a 64-bit offset basis; MixInt and the label loop use the matching FNV prime.
        ulong hash = 14695981039346656037UL;
        hash = MixInt(hash, pid);
        hash = MixInt(hash, controlType);
        if (haveRect)
        {
            // Division by 4 and rounding puts positions into 4-pixel buckets: x 101 gives 25 and x
            // 103 gives 26, so the same small shift can keep or change the key.
            hash = MixInt(hash, (int)Math.Round(x / 4.0));
            hash = MixInt(hash, (int)Math.Round(y / 4.0));
            hash = MixInt(hash, (int)Math.Round(width / 4.0));
            hash = MixInt(hash, (int)Math.Round(height / 4.0));
        }
        string? label = null;
        try
        {
            // The name is preferred; the automation id is used only when the name read fails or is
            // empty.
            if (el.get_CurrentName(out string name) == 0 && !string.IsNullOrEmpty(name))
                label = name;
            else if (el.get_CurrentAutomationId(out string aid) == 0 && !string.IsNullOrEmpty(aid))
                label = aid;
        }
        catch
        {
        }
        if (!string.IsNullOrEmpty(label))
        {
            // Only the first 64 UTF-16 characters are hashed, so long labels that share that
            // prefix hash alike.
            int take = Math.Min(label.Length, 64);
            for (int i = 0; i < take; i++)
            {
                // Each whole UTF-16 character is XORed in before the multiply, not split into
                // bytes.
                hash ^= label[i];
                hash *= 1099511628211UL;
            }
        }

        // Zero is reserved to mean no key, so a hash that happens to equal 0 is reported as 1.
        return hash == 0 ? 1UL : hash;
    }

    /// <summary>
    /// 邻域 UIA 枚举：从顶层 HWND 出发，在时间与数量预算内深度优先遍历控件视图，
    /// 收集与 region 相交、未被遮挡的可交互元素几何（按 region 裁剪）。
    /// </summary>
    private static List<WinTerrainCell> ScanUiaNeighborhood(
        IUIAutomation uia,
        IUIAutomationTreeWalker? walker,
        nint rootHwnd,
        uint rootPid,
        WinTerrainRect region,
        List<WinTerrainRect> occluders,
        double effectiveScale)
    {
        // Cells are always returned, possibly empty, even when the root is missing or the scan
        // fails.
        List<WinTerrainCell> cells = new(32);
        if (walker is null || rootHwnd == nint.Zero)
            return cells;

        IUIAutomationElement? root = null;
        try
        {
            // The scan starts from the automation element for the window handle, not from the
            // desktop root.
            if (uia.ElementFromHandle(rootHwnd, out root) != 0 || root is null)
                return cells;

            // Size limits here are scaled by the clamped effective scale, unlike the fixed limits
            // in ComputeElementKey.
            double scale = Math.Clamp(double.IsFinite(effectiveScale) ? effectiveScale : 1.0, 1.0, 4.0);
            double maxWidth = 1200.0 * scale;
            double maxHeight = 320.0 * scale;
            // A 22 ms wall-clock budget measured from the start of the scan.
            long deadline = Environment.TickCount64 + 22;
            // Removes duplicates when two elements have the same process, control type and
            // 2-pixel-quantised rectangle.
            HashSet<uint> seenKeys = new();
            // Owned is false only for the root, which the outer finally releases; every child
            // pushed is owned and released after it is popped.
            Stack<(IUIAutomationElement Element, int Depth, bool Owned)> stack = new(64);
            stack.Push((root, 0, false));
            int visited = 0;
            try
            {
                // Further limits cap a scan at 220 visited elements and 72 collected cells,
                // whichever comes first.
                while (stack.Count > 0 && visited < 220 && cells.Count < 72)
                {
                    // The clock is read only when visited is a multiple of 8, which includes the
                    // very first element.
                    if ((visited & 7) == 0 && Environment.TickCount64 >= deadline)
                        break;

                    var (el, depth, owned) = stack.Pop();
                    visited++;
                    try
                    {
                        el.get_CurrentControlType(out int controlType);
                        // The offscreen check and the region check both skip depth 0, so the root
                        // window is always expanded.
                        if (GetBoolProperty(el, UIA_IsOffscreenPropertyId) && depth > 0)
                            continue;

                        WinTerrainRect? rect = TryReadBoundingRect(el);
                        // Elements without a readable rectangle are not rejected here, so their
                        // children are still searched.
                        if (depth > 0 && rect is { } bounds && !bounds.Intersects(region))
                            continue;

                        // Children are expanded only down to depth 8, so nothing deeper than depth
                        // 9 is visited.
                        bool descend = depth < 9;
                        if ((el.get_CurrentIsEnabled(out bool enabled) != 0 || enabled) && rect is { } r)
                        {
                            WinTerrainRect? clipped = r.Clipped(region);
                            // Size limits apply to the full rectangle, while the 6-pixel minimum
                            // applies to the part inside the region. A 40 by 40 button with only a
                            // 4-pixel strip inside the region is dropped.
                            bool sizeOk = r.Width >= 6 && r.Height >= 6 && r.Width <= maxWidth && r.Height <= maxHeight;
                            if (clipped is { } clip
                                && clip.Width >= 6
                                && clip.Height >= 6
                                && sizeOk
                                && !WinTerrainFieldScanner.IsOccluded(clip, occluders))
                            {
                                if (MapControlType(controlType) is { } mapped)
                                {
                                    // Keys here use the caller's root process id rather than each
                                    // element's own process id.
                                    uint key = ComputeAnonymousRectKey32(rootPid, controlType, r);
                                    if (key != 0 && seenKeys.Add(key))
                                        cells.Add(new WinTerrainCell(key, mapped, clip));
                                    // Buttons, edit boxes, links, check boxes and radio buttons
                                    // are treated as leaves once collected, so their inner parts
                                    // add no extra cells.
                                    if (controlType is UIA_ButtonControlTypeId
                                        or UIA_EditControlTypeId
                                        or UIA_HyperlinkControlTypeId
                                        or UIA_CheckBoxControlTypeId
                                        or UIA_RadioButtonControlTypeId)
                                        descend = false;
                                }
                                else if (controlType is not (UIA_WindowControlTypeId
                                    or UIA_DocumentControlTypeId
                                    or UIA_ScrollBarControlTypeId)
                                    && SupportsInteractivePattern(el))
                                {
                                    uint key = ComputeAnonymousRectKey32(rootPid, controlType, r);
                                    if (key != 0 && seenKeys.Add(key))
                                        cells.Add(new WinTerrainCell(key, MRCursorTerrainKind.Pointer, clip));
                                }
                            }
                        }

                        // Children are gathered in a list first so they can be pushed in reverse
                        // order.
                        if (descend && walker.GetFirstChildElement(el, out var child) == 0 && child is not null)
                        {
                            List<IUIAutomationElement> children = new(32);
                            int count = 0;
                            // At most 64 siblings are taken per parent, and a failed next-sibling
                            // call ends the list early.
                            while (child is not null && count++ < 64)
                            {
                                children.Add(child);
                                if (walker.GetNextSiblingElement(child, out var next) != 0)
                                    break;
                                child = next;
                            }
                            // A count past 64 means the sibling fetched last was not taken.
                            if (count > 64) SafeRelease(child);
                            // Pushing in reverse makes the first child pop first, which keeps the
                            // depth-first walk in tree order.
                            for (int i = children.Count - 1; i >= 0; i--)
                                stack.Push((children[i], depth + 1, true));
                        }
                    }
                    finally
                    {
                        // Each popped child is released whether it was collected, skipped by a
                        // continue or failed with an exception.
                        if (owned) SafeRelease(el);
                    }
                }
            }
            finally
            {
                // Elements still stacked when a budget ends the loop, or when an exception leaves
                // it, are released here.
                while (stack.Count > 0)
                {
                    var (rest, _, restOwned) = stack.Pop();
                    if (restOwned) SafeRelease(rest);
                }
            }

            return cells;
        }
        catch
        {
            // An exception keeps whatever cells were collected before it.
            return cells;
        }
        finally
        {
            // The root was pushed with Owned false, so it is released only here.
            SafeRelease(root);
        }
    }

    /// <summary>
    /// Returns a rectangle only for four finite values with positive width and height; anything
    /// else gives null.
    /// </summary>
    private static WinTerrainRect? TryReadBoundingRect(IUIAutomationElement el)
    {
        try
        {
            if (el.GetCurrentPropertyValue(UIA_BoundingRectanglePropertyId, out var value) == 0
                && value is double[] rect
                && rect.Length == 4
                && double.IsFinite(rect[0]) && double.IsFinite(rect[1])
                && double.IsFinite(rect[2]) && double.IsFinite(rect[3])
                && rect[2] > 0 && rect[3] > 0)
                return new WinTerrainRect(rect[0], rect[1], rect[2], rect[3]);
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// A 32-bit FNV-1a key built from process id, control type and bounds in 2-pixel buckets.
    /// Labels are not read, which keeps the per-element cost of a scan low.
    /// </summary>
    private static uint ComputeAnonymousRectKey32(uint pid, int controlType, WinTerrainRect r)
    {
        uint h = 2166136261u;
        void Mix(uint v)
        {
            h ^= v;
            h = unchecked(h * 16777619u);
        }

        Mix(pid);
        Mix(unchecked((uint)controlType));
        Mix(unchecked((uint)(int)Math.Round(r.X / 2.0)));
        Mix(unchecked((uint)(int)Math.Round(r.Y / 2.0)));
        Mix(unchecked((uint)(int)Math.Round(r.Width / 2.0)));
        Mix(unchecked((uint)(int)Math.Round(r.Height / 2.0)));
        // Zero is kept free as the "no key" value, which the callers test for.
        return h == 0 ? 1u : h;
    }

    /// <summary>
    /// XORs the whole 32-bit value in a single step and then multiplies by the FNV 64-bit prime,
    /// instead of feeding it byte by byte.
    /// </summary>
    private static ulong MixInt(ulong hash, int value)
    {
        hash ^= unchecked((uint)value);
        return hash * 1099511628211UL;
    }

    /// <summary>
    /// Property ids passed to GetCurrentPropertyValue.
    /// </summary>
    private const int UIA_BoundingRectanglePropertyId = 30001;
    private const int UIA_IsOffscreenPropertyId = 30022;
    private const int UIA_IsExpandCollapsePatternAvailablePropertyId = 30028;
    private const int UIA_IsInvokePatternAvailablePropertyId = 30031;
    private const int UIA_IsSelectionItemPatternAvailablePropertyId = 30036;
    private const int UIA_IsTogglePatternAvailablePropertyId = 30041;

    /// <summary>
    /// Control type ids compared with the result of get_CurrentControlType.
    /// </summary>
    private const int UIA_ButtonControlTypeId = 50000;
    private const int UIA_CalendarControlTypeId = 50001;
    private const int UIA_CheckBoxControlTypeId = 50002;
    private const int UIA_ComboBoxControlTypeId = 50003;
    private const int UIA_EditControlTypeId = 50004;
    private const int UIA_HyperlinkControlTypeId = 50005;
    private const int UIA_ListItemControlTypeId = 50007;
    private const int UIA_MenuItemControlTypeId = 50011;
    private const int UIA_RadioButtonControlTypeId = 50013;
    private const int UIA_ScrollBarControlTypeId = 50014;
    private const int UIA_SliderControlTypeId = 50015;
    private const int UIA_SpinnerControlTypeId = 50016;
    private const int UIA_TabItemControlTypeId = 50019;
    private const int UIA_TreeItemControlTypeId = 50024;
    private const int UIA_ThumbControlTypeId = 50027;
    private const int UIA_DataItemControlTypeId = 50029;
    private const int UIA_DocumentControlTypeId = 50030;
    private const int UIA_SplitButtonControlTypeId = 50031;
    private const int UIA_WindowControlTypeId = 50032;
    private const int UIA_HeaderItemControlTypeId = 50035;
    private const int UIA_SemanticZoomControlTypeId = 50039;
    private const int UIA_AppBarControlTypeId = 50040;

    /// <summary>
    /// Only runtime-callable wrappers are released, and release errors are ignored so cleanup in
    /// finally blocks cannot throw.
    /// </summary>
    private static void SafeRelease(object? obj)
    {
        if (obj is not null && Marshal.IsComObject(obj))
        {
            try { Marshal.ReleaseComObject(obj); } catch { }
        }
    }

    /// <summary>
    /// Repeated calls return early. Clearing _enabled first stops the worker from delivering
    /// further callbacks.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _enabled = false;
        try { _workEvent.Set(); } catch { }
        // The join waits at most 400 ms, so a worker blocked inside a slow automation call does
        // not hang disposal.
        try { _workerThread.Join(400); } catch { }
        // If the worker is still running, its WaitOne throws ObjectDisposedException, which ends
        // the loop.
        _workEvent.Dispose();
    }

    /// <summary>
    /// For IUnknown interfaces the methods map to vtable slots in declaration order, so entries
    /// must stay in this order for the ones that are called to reach the right slot. PreserveSig
    /// returns the HRESULT as an int, which callers test against 0, instead of throwing.
    /// </summary>
    [ComImport]
    [Guid("30CBE57D-D9D0-452A-AB13-7AC5AC4825EE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomation
    {
        [PreserveSig] int CompareElements([In] nint el1, [In] nint el2, [Out] out int areSame);
        [PreserveSig] int CompareRuntimeIds([In] nint runtimeId1, [In] nint runtimeId2, [Out] out int areSame);
        [PreserveSig] int GetRootElement([Out] out IUIAutomationElement root);
        [PreserveSig] int ElementFromHandle([In] nint hwnd, [Out] out IUIAutomationElement element);
        [PreserveSig] int ElementFromPoint([In] Win32Native.POINT pt, [Out] out IUIAutomationElement element);
        [PreserveSig] int GetFocusedElement([Out] out IUIAutomationElement element);
        [PreserveSig] int GetRootElementBuildCache([In] nint cacheRequest, [Out] out IUIAutomationElement root);
        [PreserveSig] int ElementFromHandleBuildCache([In] nint hwnd, [In] nint cacheRequest, [Out] out IUIAutomationElement element);
        [PreserveSig] int ElementFromPointBuildCache([In] Win32Native.POINT pt, [In] nint cacheRequest, [Out] out IUIAutomationElement element);
        [PreserveSig] int GetFocusedElementBuildCache([In] nint cacheRequest, [Out] out IUIAutomationElement element);
        [PreserveSig] int CreateTreeWalker([In] nint condition, [Out] out IUIAutomationTreeWalker walker);
        [PreserveSig] int get_ControlViewWalker([Out] out IUIAutomationTreeWalker walker);
        [PreserveSig] int get_ContentViewWalker([Out] out IUIAutomationTreeWalker walker);
        [PreserveSig] int get_RawViewWalker([Out] out IUIAutomationTreeWalker walker);
    }

    /// <summary>
    /// Same slot-order rule as IUIAutomation. BSTR results are marshalled into managed strings, and
    /// each returned element is a wrapper the caller releases.
    /// </summary>
    [ComImport]
    [Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElement
    {
        [PreserveSig] int SetFocus();
        [PreserveSig] int GetRuntimeId([Out] out nint runtimeId);
        [PreserveSig] int FindFirst([In] int scope, [In] nint condition, [Out] out nint found);
        [PreserveSig] int FindAll([In] int scope, [In] nint condition, [Out] out nint found);
        [PreserveSig] int FindFirstBuildCache([In] int scope, [In] nint cond, [In] nint req, [Out] out nint found);
        [PreserveSig] int FindAllBuildCache([In] int scope, [In] nint cond, [In] nint req, [Out] out nint found);
        [PreserveSig] int BuildUpdatedCache([In] nint cacheRequest, [Out] out nint updated);
        [PreserveSig] int GetCurrentPropertyValue([In] int propertyId, [Out] out object retVal);
        [PreserveSig] int GetCurrentPropertyValueEx([In] int propertyId, [In] int ignoreDef, [Out] out object retVal);
        [PreserveSig] int GetCachedPropertyValue([In] int propertyId, [Out] out object retVal);
        [PreserveSig] int GetCachedPropertyValueEx([In] int propertyId, [In] int ignoreDef, [Out] out object retVal);
        [PreserveSig] int GetCurrentPatternAs([In] int patternId, [In] ref Guid riid, [Out] out nint patternObject);
        [PreserveSig] int GetCachedPatternAs([In] int patternId, [In] ref Guid riid, [Out] out nint patternObject);
        [PreserveSig] int GetCurrentPattern([In] int patternId, [Out][MarshalAs(UnmanagedType.IUnknown)] out object patternObject);
        [PreserveSig] int GetCachedPattern([In] int patternId, [Out][MarshalAs(UnmanagedType.IUnknown)] out object patternObject);
        [PreserveSig] int GetCachedParent([Out] out nint parent);
        [PreserveSig] int GetCachedChildren([Out] out nint children);
        [PreserveSig] int get_CurrentProcessId([Out][MarshalAs(UnmanagedType.I4)] out int retVal);
        [PreserveSig] int get_CurrentControlType([Out][MarshalAs(UnmanagedType.I4)] out int retVal);
        [PreserveSig] int get_CurrentLocalizedControlType([Out][MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentName([Out][MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentAcceleratorKey([Out][MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentAccessKey([Out][MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentHasKeyboardFocus([Out][MarshalAs(UnmanagedType.Bool)] out bool retVal);
        [PreserveSig] int get_CurrentIsKeyboardFocusable([Out][MarshalAs(UnmanagedType.Bool)] out bool retVal);
        [PreserveSig] int get_CurrentIsEnabled([Out][MarshalAs(UnmanagedType.Bool)] out bool retVal);
        [PreserveSig] int get_CurrentAutomationId([Out][MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentClassName([Out][MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentHelpText([Out][MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentCulture([Out][MarshalAs(UnmanagedType.I4)] out int retVal);
        [PreserveSig] int get_CurrentIsControlElement([Out][MarshalAs(UnmanagedType.Bool)] out bool retVal);
        [PreserveSig] int get_CurrentIsContentElement([Out][MarshalAs(UnmanagedType.Bool)] out bool retVal);
        [PreserveSig] int get_CurrentIsPassword([Out][MarshalAs(UnmanagedType.Bool)] out bool retVal);
    }

    /// <summary>
    /// Parent, first-child and next-sibling calls each hand back a new element wrapper, which the
    /// walks in InspectPoint and ScanUiaNeighborhood release themselves.
    /// </summary>
    [ComImport]
    [Guid("4042C624-389C-4AFC-A630-9DF854A541FC")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationTreeWalker
    {
        [PreserveSig] int GetParentElement([In] IUIAutomationElement element, [Out] out IUIAutomationElement parent);
        [PreserveSig] int GetFirstChildElement([In] IUIAutomationElement element, [Out] out IUIAutomationElement first);
        [PreserveSig] int GetLastChildElement([In] IUIAutomationElement element, [Out] out IUIAutomationElement last);
        [PreserveSig] int GetNextSiblingElement([In] IUIAutomationElement element, [Out] out IUIAutomationElement next);
    }
}
