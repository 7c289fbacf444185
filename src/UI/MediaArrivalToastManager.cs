/*
 * Subscribes to the shared vault store's image-arrival event and, for each image, shows a toast on
 * the UI thread, replacing any toast still open. Start records the runtime, the gallery callback,
 * an optional marshaller and the caller's SynchronizationContext. Stop unsubscribes, closes the
 * active toast and clears that state, and Start calls Stop first so repeated starts keep one
 * subscription. All UI work goes through DispatchToUi. The self-test builds its own toast on a
 * separate STA thread and leaves the shared toast state alone.
 */
using System.Threading;
using System.Windows.Forms;
using HiddenPadWin.Core;
using HiddenPadWin.Native;

namespace HiddenPadWin.UI;

/// <summary>
/// Global subscriber: shows a minimal translucent toast whenever WinMediaVaultStore
/// reports a new phone image.
///
/// Prefer the API’s UI-thread marshaller (works when the WinForms Dispatcher is not current).
/// Otherwise use SynchronizationContext captured in Start, then run the work directly
/// if neither is available.
/// </summary>
public static class MediaArrivalToastManager
{
    private static CompanionRuntime? _runtime;
    private static Action? _openGalleryAction;
    private static Action<Action>? _marshalToUi;
    private static SynchronizationContext? _uiSyncContext;
    private static Action<WinVaultItem>? _handler;
    /// <summary>
    /// Holds only the most recent toast; that toast's FormClosed handler clears it.
    /// </summary>
    private static MediaArrivalToastWindow? _activeToast;

    public static void Start(
        CompanionRuntime runtime,
        Action openGalleryAction,
        Action<Action>? marshalToUi = null)
    {
        Stop();
        _runtime = runtime;
        _openGalleryAction = openGalleryAction;
        _marshalToUi = marshalToUi;
        // Captured on the thread that calls Start. If that thread has no context, this is null and
        // toasts run on the thread that raises the event.
        _uiSyncContext = SynchronizationContext.Current;
        // The delegate is kept so Stop can remove exactly this subscription.
        _handler = item => DispatchToUi(() => ShowToastOnUiThread(item));
        WinMediaVaultStore.Shared.ImageArrived += _handler;
    }

    public static void Stop()
    {
        if (_handler is not null)
        {
            WinMediaVaultStore.Shared.ImageArrived -= _handler;
            _handler = null;
        }
        // The toast is detached before dispatching, so the queued dismissal closes this instance
        // and the field no longer refers to it.
        var closing = _activeToast;
        _activeToast = null;
        if (closing is not null)
        {
            DispatchToUi(() =>
            {
                try { closing.DismissImmediate(); } catch { }
            });
        }
        _runtime = null;
        _openGalleryAction = null;
        _marshalToUi = null;
        // The fields are cleared only after dispatching, because DispatchToUi reads the marshaller
        // and context at the moment it is called.
        _uiSyncContext = null;
    }

    /// <summary>Ensure ShowAnimated runs without touching WinForms from a background thread.</summary>
    private static void DispatchToUi(Action work)
    {
        try
        {
            var marshal = _marshalToUi;
            if (marshal is not null)
            {
                marshal(work);
                return;
            }

            var sync = _uiSyncContext;
            if (sync is not null)
            {
                // Post is asynchronous, so the outer try only covers queuing; failures inside the
                // work are caught here on the UI thread.
                sync.Post(_ =>
                {
                    try { work(); } catch { }
                }, null);
                return;
            }

            // With no marshaller and no context, the work runs synchronously on the caller's
            // thread.
            work();
        }
        catch
        {
        }
    }

    private static void ShowToastOnUiThread(WinVaultItem item)
    {
        try
        {
            _activeToast?.DismissImmediate();
            _activeToast = null;

            var snapshot = item;
            // The comparison is true when the runtime is null or IsChinese is true, so a missing
            // runtime defaults to Chinese.
            var chinese = _runtime?.IsChinese != false;
            Action openGallery = () => _openGalleryAction?.Invoke();

            var toast = new MediaArrivalToastWindow(snapshot, chinese, openGallery);
            _activeToast = toast;
            toast.FormClosed += (_, _) =>
            {
                // A toast that was replaced and closes late must not clear the newer toast that
                // took its place.
                if (ReferenceEquals(_activeToast, toast))
                {
                    _activeToast = null;
                }
            };
            toast.ShowAnimated();
        }
        catch
        {
        }
    }

    /// <summary>Runtime capability self-test. Shows a throwaway toast window on a
    /// dedicated STA thread's own message loop, then reports whether enough
    /// layered-window frames were committed. Does not touch _activeToast and is
    /// bounded by a safety timer and a wait timeout.</summary>
    public static (bool ok, int frames, string? error) ShowTransientToastForSelfTest(WinVaultItem item, int visibleMs = 220)
    {
        var ok = false;
        var frames = 0;
        string? err = null;

        using var done = new ManualResetEventSlim(false);
        var thread = new Thread(() =>
        {
            try
            {
                using var ctx = new ApplicationContext();
                // The visible time is clamped to 120–1500 ms; the default 220 stays 220, and 5000
                // becomes 1500.
                using var toast = new MediaArrivalToastWindow(item, chinese: true, openGalleryAction: () => { }, selfTestVisibleMs: Math.Clamp(visibleMs, 120, 1500));
                toast.FormClosed += (_, _) => ctx.ExitThread();

                // The timer ends the message loop if the toast never closes. With the default 220,
                // the interval is 220 + 900 = 1120 ms, kept within 600–3000.
                using var safetyTimer = new System.Windows.Forms.Timer { Interval = Math.Clamp(visibleMs + 900, 600, 3000) };
                safetyTimer.Tick += (_, _) =>
                {
                    safetyTimer.Stop();
                    try { toast.DismissImmediate(); } catch { }
                    ctx.ExitThread();
                };
                safetyTimer.Start();

                toast.ShowAnimated();
                Application.Run(ctx);
                safetyTimer.Stop();

                frames = toast.RenderedLayeredFrames;
                // Success needs at least two layered frames; one frame yields too_few_frames(1).
                ok = frames >= 2;
                if (!ok) err = $"too_few_frames({frames})";
            }
            catch (Exception e)
            {
                err = e.Message;
            }
            finally
            {
                done.Set();
            }
        })
        {
            Name = "HiddenPad-ToastSelfTest",
            IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // On timeout, the frame count read so far is returned, and the background thread is left
        // running without keeping the process alive.
        if (!done.Wait(TimeSpan.FromSeconds(6)))
        {
            return (false, frames, "toast_self_test_timeout");
        }
        return (ok, frames, err);
    }
}
