/*
 * Holds outgoing gamepad frames from several devices in one bounded first-in-first-out list,
 * guarded by a single lock. Enqueue first drops a frame whose sequence number is older than the
 * last one accepted for that device. A release frame then purges that device's pending non-release
 * frames. Finally the frame either overwrites a similar tail frame from the same device or is
 * appended, evicting the oldest non-release frame when the list is full. TryDequeue hands frames
 * out in arrival order, and ClearForDevice resets the queue and the sequence records for one
 * device or for all.
 */
using HiddenPadWin.Protocol;

namespace HiddenPadWin.Native;

// ============================================================================
// HPGamepadMailbox
// ----------------------------------------------------------------------------
//   - 有界、丢旧保新的 HID 输出邮箱，按设备区分帧。
//   - 释放帧进入邮箱不会被丢弃（强制入队），并清除同设备未发送的非释放帧。
//   - 同步序号（frameSeq）：每台设备维护 "last accepted FrameSeq"，
//     旧序号永久丢弃，绝不回弹覆盖。
// ============================================================================
public sealed class HPGamepadMailbox
{
    public const int DefaultCapacity = 32;
    private const byte IosTriggerThreshold = 20;
    private const byte Ds4TriggerThreshold = 32;
    private const byte KbmTriggerThreshold = 80;
    /// <summary>
    /// 32767 * 0.30 truncates to 9830, so an axis must reach ±9830 to leave the centre zone; 9829
    /// still maps to zone 0.
    /// </summary>
    private const short StickActiveThreshold = (short)(short.MaxValue * 0.30);

    private readonly int _capacity;
    private readonly object _sync = new();
    private readonly List<Entry> _queue = new(DefaultCapacity);
    /// <summary>
    /// Highest frame sequence accepted per device id, compared ordinally; frames enqueued without a
    /// sequence neither check nor update it.
    /// </summary>
    private readonly Dictionary<string, ulong> _lastAcceptedSeqByDevice = new(StringComparer.Ordinal);

    public HPGamepadMailbox(int capacity = DefaultCapacity)
    {
        _capacity = Math.Max(4, capacity);
    }

    public int Count
    {
        get
        {
            lock (_sync)
            {
                return _queue.Count;
            }
        }
    }

    public bool IsEmpty
    {
        get
        {
            lock (_sync)
            {
                return _queue.Count == 0;
            }
        }
    }

    // ---- 帧分类 ----------------------------------------------------------

    // 释放帧定义：Flags 的释放位（bit 3）置位，或 bit 0 未置位。
    public static bool IsReleasePacket(MRPacket.GamepadState pkt)
    {
        const byte FlagReleaseState = 1 << 3;
        // Bit 0 clear also counts as release, so Flags 0x00 and 0x09 are both release frames,
        // while 0x01 is not.
        return (pkt.Flags & FlagReleaseState) != 0 || (pkt.Flags & (1 << 0)) == 0;
    }

    // 合并带谓词 —— 触发位带 + 摇杆区域 + 归零切换：
    //   合并仅在以下条件同时满足时发生：
    //     1. 上一帧和当前帧都不是 release；
    //     2. Profile、Flags、按键相同；
    //     3. 扳机位带相同（按各设备阈值切分）；
    //     4. 摇杆区域（左右）相同；
    //     5. 任何摇杆轴都没有从非零回到零。
    //   刚好归零的帧永远保留为独立帧。
    //
    // 辅助函数：把扳机归一化到 0/1/2/3，使分级切换可以检测到。
    private static byte TriggerBand(byte v)
    {
        if (v >= KbmTriggerThreshold) return 3;
        if (v >= Ds4TriggerThreshold) return 2;
        // The lowest step uses a strict comparison: 20 maps to 0, 21 to 1, 32 to 2, and 80 or more
        // to 3.
        return (byte)(v > IosTriggerThreshold ? 1 : 0);
    }

    // 摇杆归一化到 -1 / 0 / +1，使带值切换可以被检测到。
    private static sbyte AxisZone(short v)
    {
        if (v >= StickActiveThreshold) return 1;
        if (v <= -StickActiveThreshold) return -1;
        return 0;
    }

    public static bool CanCoalesce(MRPacket.GamepadState prev, MRPacket.GamepadState next)
    {
        // 释放帧自成一体，绝不合并
        if (IsReleasePacket(prev) || IsReleasePacket(next)) return false;

        // Profile、Flags、按键必须一致
        if (prev.Profile != next.Profile || prev.Flags != next.Flags || prev.Buttons != next.Buttons) return false;

        if (TriggerBand(prev.LeftTrigger) != TriggerBand(next.LeftTrigger)) return false;
        if (TriggerBand(prev.RightTrigger) != TriggerBand(next.RightTrigger)) return false;

        if (AxisZone(prev.LeftX) != AxisZone(next.LeftX) || AxisZone(prev.LeftY) != AxisZone(next.LeftY)) return false;
        if (AxisZone(prev.RightX) != AxisZone(next.RightX) || AxisZone(prev.RightY) != AxisZone(next.RightY)) return false;

        // 回到零：永不合并。
        if ((prev.LeftX != 0 && next.LeftX == 0) || (prev.LeftY != 0 && next.LeftY == 0)) return false;
        if ((prev.RightX != 0 && next.RightX == 0) || (prev.RightY != 0 && next.RightY == 0)) return false;

        return true;
    }

    // ---- 入队（强制语义） -----------------------------------------------
    public bool Enqueue(string deviceId, MRPacket.GamepadState pkt, ulong? frameSeq = null)
    {
        var isRelease = IsReleasePacket(pkt);

        lock (_sync)
        {
            // frameSeq 旧钟守卫 —— 仅当设备记录的 last-accepted frameSeq >
            // 本次序号时丢弃；旧包绝不回弹覆盖新状态。
            if (frameSeq is { } seq &&
                _lastAcceptedSeqByDevice.TryGetValue(deviceId, out var last) &&
                seq < last)
            {
                // Equal sequence numbers pass and only strictly older ones are dropped; a rejected
                // frame leaves both the queue and the record untouched.
                return false;
            }
            if (frameSeq is not null)
                _lastAcceptedSeqByDevice[deviceId] = frameSeq.Value;

            // 强制 release：清空同设备的所有非 release 帧
            if (isRelease)
                _queue.RemoveAll(e => !e.IsRelease && e.DeviceId == deviceId);

            // 合并带守卫 —— 仅当 CanCoalesce(prev, next) 为真时合并覆盖，
            // 跨阈值/归零边界保持独立帧。
            if (_queue.Count > 0)
            {
                var tail = _queue[^1];
                // Only the very last entry is considered, and only when it belongs to the same
                // device, so a frame from another device in between forces a new entry.
                if (!tail.IsRelease && tail.DeviceId == deviceId && CanCoalesce(tail.Packet, pkt))
                {
                    // The merged entry takes the newer packet and sequence number; the older state
                    // is replaced, not combined.
                    _queue[^1] = new Entry(deviceId, pkt, frameSeq, false);
                    return true;
                }
            }

            // 容量已满 → 丢最旧的非 release 帧，永不丢 release
            if (_queue.Count >= _capacity)
            {
                // Eviction removes the oldest non-release frame of any device; only when every
                // entry is a release frame is the oldest of those removed instead.
                var dropIdx = _queue.FindIndex(e => !e.IsRelease);
                if (dropIdx >= 0)
                    _queue.RemoveAt(dropIdx);
                else
                    _queue.RemoveAt(0);
            }

            _queue.Add(new Entry(deviceId, pkt, frameSeq, isRelease));
            return true;
        }
    }

    public bool TryDequeue(out Entry entry)
    {
        lock (_sync)
        {
            if (_queue.Count == 0)
            {
                entry = default;
                return false;
            }
            entry = _queue[0];
            _queue.RemoveAt(0);
            return true;
        }
    }

    public void ClearForDevice(string? deviceId)
    {
        lock (_sync)
        {
            // A null id clears every device and forgets all sequence records, so afterwards any
            // sequence number is accepted again.
            if (deviceId == null)
            {
                _queue.Clear();
                _lastAcceptedSeqByDevice.Clear();
                return;
            }
            _queue.RemoveAll(e => string.Equals(e.DeviceId, deviceId, StringComparison.Ordinal));
            _lastAcceptedSeqByDevice.Remove(deviceId);
        }
    }

    public readonly record struct Entry(string DeviceId, MRPacket.GamepadState Packet, ulong? FrameSeq, bool IsRelease);
}
