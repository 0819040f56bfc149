/*
 * Runs an async handler in a loop on the thread pool. Each handler call returns the delay before
 * the next call, and returning Never ends the loop. Start, Stop, Restart and Dispose move a small
 * state machine (Created, Started, Stopping, Stopped, Disposed) under one lock. Each start creates
 * a fresh CancellationTokenSource, whose cancellation ends both the pending delay and the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Services;

public sealed class AsyncTimer : IDisposable
{
    public static readonly TimeSpan Never = Timeout.InfiniteTimeSpan;

    private readonly Func<CancellationToken, Task<TimeSpan>> m_Handler;
    private CancellationTokenSource? m_CancellationTokenSource;

    /// <summary>
    /// Volatile because the background loop writes Stopped outside the lock, and State reads it
    /// from other threads.
    /// </summary>
    private volatile TimerState m_State;

    public enum TimerState
    {
        Created,
        Started,
        Stopping,
        Stopped,
        Disposed
    }

    private readonly object m_TimerStateLock = new();

    public AsyncTimer(Func<CancellationToken, Task<TimeSpan>> handler)
    {
        this.m_State = TimerState.Created;
        m_Handler = handler;
    }

    public TimerState State => m_State;

    public void Start(TimeSpan? firstRunDelay = null)
    {
        CancellationToken cancelToken;
        lock (m_TimerStateLock)
        {
            if (m_State == TimerState.Disposed)
                throw new ObjectDisposedException(nameof(AsyncTimer));

            if (m_State == TimerState.Started)
                throw new InvalidOperationException("Timer is already started");

            m_State = TimerState.Started;

            // Cancels the token of any previous run before replacing it, so an earlier loop cannot
            // keep running beside the new one.
            m_CancellationTokenSource?.Cancel();
            m_CancellationTokenSource = new CancellationTokenSource();
            cancelToken = m_CancellationTokenSource.Token;
        }

        // Fire-and-forget: Start returns before the first handler call, and exceptions from the
        // loop never reach the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                // With a null firstRunDelay, the handler runs immediately.
                if (firstRunDelay.HasValue)
                    await Task.Delay(firstRunDelay.Value, cancelToken);

                while (!cancelToken.IsCancellationRequested)
                {
                    var delay = await m_Handler(cancelToken);
                    // Never is Timeout.InfiniteTimeSpan (-1 ms). Returning it ends the loop and
                    // marks the timer Stopped, so Start may be called again.
                    if (delay == Never)
                    {
                        m_State = TimerState.Stopped;
                        return;
                    }

                    await Task.Delay(delay, cancelToken);
                }
            }
            catch (Exception) when (!cancelToken.IsCancellationRequested)
            {
                // A throwing handler ends the loop, so the timer reports Stopped and can be started
                // again.
                m_State = TimerState.Stopped;
            }
        });
    }

    public void Stop()
    {
        lock (m_TimerStateLock)
        {
            if (m_State == TimerState.Disposed)
                return;
            // Stop on a timer that is not running, Created or Stopped alike, does nothing instead
            // of throwing.
            if (m_State != TimerState.Started)
                return;
            m_State = TimerState.Stopping;
            m_CancellationTokenSource?.Cancel();
            m_State = TimerState.Stopped;
        }
    }

    public void Restart(TimeSpan? firstRunDelay = null)
    {
        lock (m_TimerStateLock)
        {
            if (m_State == TimerState.Disposed)
                throw new ObjectDisposedException(nameof(AsyncTimer));
            // A running timer is cancelled first so that the Start call below does not throw
            // "already started".
            if (m_State == TimerState.Started)
            {
                m_State = TimerState.Stopping;
                m_CancellationTokenSource!.Cancel();
                m_State = TimerState.Stopped;
            }
        }

        Start(firstRunDelay);
    }

    /// <summary>
    /// Calling Dispose more than once is a no-op; after it, Start and Restart throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (m_TimerStateLock)
        {
            if (m_State == TimerState.Disposed)
                return;
        }

        Stop();

        lock (m_TimerStateLock)
        {
            m_State = TimerState.Disposed;
        }
    }
}
