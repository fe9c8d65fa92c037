/*
 * Holds one process-wide session behind a single lock and clears it after a twenty-minute grace
 * period once no window is using it. BeginUse counts a user and cancels any pending expiry. EndUse
 * arms the one-shot timer only when the count reaches zero while a session exists. SessionChanged
 * reports true on Set and false when Clear removes a session, and it is raised outside the lock.
 */
namespace EvveVik.App;

public static class AfterSalesSessionCache
{
    private static readonly object Gate = new();
    private static readonly TimeSpan CloseGracePeriod = TimeSpan.FromMinutes(20);
    /// <summary>
    /// This timer starts disarmed. When it fires, its callback runs Clear on a thread-pool thread.
    /// </summary>
    private static readonly Timer ExpirationTimer = new(static _ =>
    {
        Clear();
    }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    private static SalesPlatformSession? _session;
    private static int _openWindowCount;

    public static event Action<bool>? SessionChanged;

    public static SalesPlatformSession? Current
    {
        get
        {
            lock (Gate)
            {
                return _session;
            }
        }
    }

    public static void Set(SalesPlatformSession session)
    {
        lock (Gate)
        {
            _session = session;
        }

        SessionChanged?.Invoke(true);
    }

    public static void BeginUse()
    {
        lock (Gate)
        {
            _openWindowCount++;
            ExpirationTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    public static void EndUse()
    {
        lock (Gate)
        {
            // This guard stops unmatched EndUse calls from driving the count negative.
            if (_openWindowCount > 0)
            {
                _openWindowCount--;
            }

            if (_openWindowCount == 0 && _session is not null)
            {
                ExpirationTimer.Change(CloseGracePeriod, Timeout.InfiniteTimeSpan);
            }
        }
    }

    public static void Clear()
    {
        var hadSession = false;
        lock (Gate)
        {
            hadSession = _session is not null;
            _session = null;
            ExpirationTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        // Clearing an already empty cache raises no event, so a repeated Clear or expiry notifies
        // only once.
        if (hadSession)
        {
            SessionChanged?.Invoke(false);
        }
    }
}
