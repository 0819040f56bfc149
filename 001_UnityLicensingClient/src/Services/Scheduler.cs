/*
 * Runs an async callback on a one-shot timer and re-arms the timer with whatever delay the
 * callback returns, so each run chooses when the next one happens. Returning Never, passing Never
 * to the constructor, or calling Dispose stops the timer for good. If the callback throws, the
 * next run uses the delay given to the constructor.
 */
namespace Unity.Licensing.Client.Services;

internal class Scheduler : IDisposable
{
    public static readonly TimeSpan Never = Timeout.InfiniteTimeSpan;
    private readonly Func<Task<TimeSpan>> m_Ticker;
    private readonly TimeSpan m_DefaultDueTime;
    private readonly Timer m_Timer;

    private bool m_Disposed;

    public Scheduler(Func<Task<TimeSpan>> ticker, TimeSpan dueTime)
    {
        m_Ticker = ticker;
        m_DefaultDueTime = dueTime;
        m_Disposed = false;
        // The timer starts disarmed, so m_Timer is assigned before Schedule can arm it.
        m_Timer = new Timer(OnTick, null, Never, Never);
        Schedule(dueTime);
    }

    private void Schedule(TimeSpan dueTime)
    {
        if (dueTime == Never)
        {
            m_Timer.Dispose();
            m_Disposed = true;
            return;
        }

        // Ignore if Dispose is Called
        if (!m_Disposed)
        {
            // An infinite period makes each Change a single firing, and the timer is re-armed only
            // after the callback finishes, so runs do not overlap.
            m_Timer.Change(dueTime, Timeout.InfiniteTimeSpan);
        }
    }

    private async void OnTick(object? state)
    {
        Schedule(await OnTickAsync(state));
    }

    private async Task<TimeSpan> OnTickAsync(object? state)
    {
        try
        {
            return await m_Ticker();
        }
        catch (Exception)
        {
            return m_DefaultDueTime;
        }
    }

    public void Dispose()
    {
        if (!m_Disposed)
        {
            m_Timer.Dispose();
            m_Disposed = true;
        }
    }
}
