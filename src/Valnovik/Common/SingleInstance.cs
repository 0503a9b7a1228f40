namespace Valnovik.Common;

using System.Windows.Forms;

/// <summary>The app's single-instance guard, expressed three ways.</summary>
/// <remarks>
/// <para>
/// A named mutex in the session's own namespace (<c>Local\</c>) says whether a copy is running;
/// events named one word away ask it things it cannot answer for itself.
/// </para>
/// <para>
/// <c>Local\</c> rather than <c>Global\</c>: each session runs its own copy.
/// </para>
/// <para>
/// Acquiring is atomic. The obvious check-then-act — "is one running? then signal, else start" —
/// fails when someone clicks the icon twice: both copies check before either has started, so both
/// conclude they're first.
/// </para>
/// <para>
/// The extra events are how a second copy says what it wanted — show the window, or quit. They
/// live in the same namespace as the mutex, so nothing outside the session can reach them either,
/// and they cost nothing until used.
/// </para>
/// </remarks>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// Held from Claim until Dispose; a second WaitOne on the same thread would only bump the
    /// recursion count, so it is waited on once.
    /// </summary>
    readonly Mutex _mutex;

    // Auto-reset: each signal wakes exactly one waiter.
    readonly EventWaitHandle _show;
    readonly EventWaitHandle _quit;

    /// <summary>
    /// Null until BringForwardOnRequest runs; until then signals on the events are left set and not
    /// heard.
    /// </summary>
    RegisteredWaitHandle? _showWait;
    RegisteredWaitHandle? _quitWait;
    bool _disposed;

    /// <summary>
    /// The events are created here, after the mutex is won, so a losing copy never owns them and
    /// Signal can find them only while a winner is alive.
    /// </summary>
    SingleInstance(ProductInfo product, Mutex mutex)
    {
        _mutex = mutex;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName(product));
        _quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitName(product));
    }

    /// <summary>
    /// Claims the guard, or returns <c>null</c> when another copy already holds it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A returned instance means this process is the one to run. <c>null</c> means another copy
    /// holds the guard; it has been asked to show its window.
    /// </para>
    /// <para>
    /// An abandoned mutex — the previous owner died without releasing — counts as acquired, with
    /// the caveat the platform documents for it. Failing here instead would leave the app unable
    /// to start after a crash.
    /// </para>
    /// </remarks>
    public static SingleInstance? Claim(ProductInfo product)
    {
        // initiallyOwned is false so an existing mutex is opened rather than failing; ownership
        // comes only from the zero-timeout wait below.
        Mutex mutex = new(false, MutexName(product));

        bool acquired;
        try
        {
            // Zero timeout: a held mutex answers false at once instead of blocking the launch.
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }

        if (acquired)
        {
            return new(product, mutex);
        }
        else
        {
            // Disposing without release is required here, since this process never owned it.
            mutex.Dispose();
            Signal(ShowName(product), allowForeground: true);
            return null;
        }
    }

    /// <summary>
    /// Makes the running copy bring its window forward, or quit.
    /// </summary>
    /// <param name="form">
    /// The window to restore. Both handlers touch WinForms state — <see cref="Form.Show"/>,
    /// <see cref="Form.Activate"/>, <see cref="Form.Close"/> — and only the thread that owns that
    /// state may do so. The handlers therefore marshal through
    /// <see cref="Control.BeginInvoke(Delegate)"/>, which is safe from the thread-pool threads
    /// that the wait callbacks run on.
    /// </param>
    /// <param name="show">
    /// What "restore the window" means for this app. Omit it to get the plain
    /// restore-and-activate behaviour.
    /// </param>
    /// <param name="quit">
    /// What to do on a quit request; <see cref="Application.Exit()"/> when omitted.
    /// </param>
    public void BringForwardOnRequest(Form form, Action? show = null, Action? quit = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // A second call replaces the first cleanly rather than leaving two registrations racing
        // for the same event, which would make a single request bring the window up twice.
        _showWait?.Unregister(null);
        _quitWait?.Unregister(null);

        // executeOnlyOnce is false so every later launch is heard, not only the first.
        _showWait = ThreadPool.RegisterWaitForSingleObject(
            _show,
            (_, _) => OnUi(form, show ?? (() => Restore(form))),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);

        _quitWait = ThreadPool.RegisterWaitForSingleObject(
            _quit,
            (_, _) => OnUi(form, quit ?? Application.Exit),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
    }

    /// <summary>Whether another copy is running right now.</summary>
    /// <remarks>
    /// Asked of the OS rather than remembered: a copy can be killed without cleanup, and a stale
    /// piece of state would then refuse to start forever.
    /// </remarks>
    public static bool IsRunning(ProductInfo product)
    {
        // No mutex at all means nothing has ever claimed it in this session, or every holder has
        // exited.
        if (!Mutex.TryOpenExisting(MutexName(product), out Mutex? mutex))
        {
            return false;
        }

        using (mutex)
        {
            try
            {
                // Any wait on this mutex that succeeds makes the thread its owner, so each success
                // path must release before the handle is disposed.
                if (mutex.WaitOne(0))
                {
                    // We acquired it — so whoever held it is gone. Release straight away; this
                    // call only asks, it does not claim.
                    mutex.ReleaseMutex();
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous owner died; the next instance can take it cleanly.
                mutex.ReleaseMutex();
                return false;
            }
        }
    }

    /// <summary>
    /// Asks the running copy to exit, and waits for it to do so.
    /// </summary>
    /// <returns>
    /// <c>true</c> once the running copy has let go, and also when nobody was running in the
    /// first place; <c>false</c> when the timeout passed first.
    /// </returns>
    /// <remarks>
    /// This must wait, not merely signal: whatever starts next may need what the old copy still
    /// holds, and returning before it has let go would hand that race straight back.
    /// </remarks>
    public static bool AskToQuit(ProductInfo product, TimeSpan timeout)
    {
        // Nothing to ask and nothing to wait for, so the caller may proceed as if the quit
        // finished.
        if (!Mutex.TryOpenExisting(MutexName(product), out Mutex? mutex))
        {
            return true;
        }

        using (mutex)
        {
            // Signalled before the wait, so the old copy's shutdown and this wait overlap; if the
            // old copy never registered its quit handler the wait ends only by timeout.
            Signal(QuitName(product), allowForeground: true);

            bool released;
            try
            {
                // An abandoned mutex here means the old copy exited without Dispose, which still
                // leaves the slot free.
                released = mutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                released = true;
            }

            if (released)
            {
                // Handing it back is what makes this safe to call more than once and leaves the
                // slot genuinely free for the replacement.
                mutex.ReleaseMutex();
            }

            return released;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Unregister first, and without waiting for a callback already running.
        _showWait?.Unregister(null);
        _quitWait?.Unregister(null);

        // The events are disposed only after unregistering, so no wait is left on a closed handle.
        _show.Dispose();
        _quit.Dispose();

        try
        {
            // Dispose may run on a thread other than the one that claimed, in which case release
            // throws rather than freeing the slot.
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Not owned by the calling thread, so there is nothing this thread can release.
        }

        // Closing the handle still lets the OS free an unreleased mutex, which the next claimer
        // then sees as abandoned.
        _mutex.Dispose();
    }

    /// <summary>
    /// All three names share one prefix and live in Local\, so two products with distinct
    /// AppUserModelIds never collide.
    /// </summary>
    static string MutexName(ProductInfo p) => $@"Local\{p.AppUserModelId}.Running";
    static string ShowName(ProductInfo p) => $@"Local\{p.AppUserModelId}.Show";
    static string QuitName(ProductInfo p) => $@"Local\{p.AppUserModelId}.Quit";

    static void Signal(string name, bool allowForeground)
    {
        if (allowForeground)
        {
            // The signaller has the foreground; the receiver's SetForegroundWindow may be refused
            // without this hand-off. -1 is ASFW_ANY.
            ValnovikNative.AllowSetForegroundWindow(-1);
        }

        // Openable only while the owner holds it, which is exactly the set of moments a signal
        // could ever be heard.
        if (EventWaitHandle.TryOpenExisting(name, out EventWaitHandle? handle))
        {
            using (handle)
            {
                handle.Set();
            }
        }
    }

    /// <summary>
    /// Runs <paramref name="action"/> on the form's own thread, however it was reached.
    /// </summary>
    /// <remarks>
    /// <para>
    /// WinForms work does not belong on the thread the wait callback arrives on.
    /// <see cref="Control.BeginInvoke(Delegate)"/> is the supported way to get onto the
    /// control's thread from elsewhere, and unlike <see cref="Control.Invoke(Delegate)"/> it does
    /// not block the callback thread.
    /// </para>
    /// <para>
    /// A form that has already been closed and disposed, or has no handle yet, has no thread to be
    /// on at all, so the request is dropped.
    /// </para>
    /// </remarks>
    static void OnUi(Form form, Action action)
    {
        try
        {
            // IsHandleCreated is checked because BeginInvoke needs a window handle to post to.
            if (!form.IsDisposed && form.IsHandleCreated)
            {
                form.BeginInvoke(action);
            }
        }
        catch (InvalidOperationException)
        {
            // Disposed between the check and the call. See above.
        }
    }

    /// <summary>
    /// The shared default "restore": show, un-minimise, foreground. True however the window
    /// was hidden or iconised, which a bare <c>Activate()</c> from a process that lost the
    /// foreground cannot guarantee.
    /// </summary>
    static void Restore(Form form)
    {
        if (form.IsDisposed)
        {
            return;
        }

        if (!form.Visible)
        {
            form.Show();
        }

        // Both checks are used: WindowState can lag the real window when it was minimised from
        // outside WinForms.
        if (form.WindowState == FormWindowState.Minimized || ValnovikNative.IsIconic(form.Handle))
        {
            ValnovikNative.ShowWindow(form.Handle, ValnovikNative.SW_RESTORE);
        }

        form.Activate();
        // Activate alone may only flash the taskbar button; the explicit call uses the permission
        // the signaller granted.
        ValnovikNative.SetForegroundWindow(form.Handle);
    }
}
