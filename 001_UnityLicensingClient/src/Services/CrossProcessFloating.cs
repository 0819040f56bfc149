/*
 * Ties one floating-lease token to a cross-process MutexWaitingQueue keyed by that token. Start
 * joins the queue, and when this process obtains the mutex, StartRenewFloating fires with the
 * token so the holder renews the lease. Dispose unsubscribes before disposing the queue.
 */
using System;
using Microsoft.Extensions.Logging;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services;

public class CrossProcessFloating : IDisposable
{
    string m_FloatingToken;

    MutexWaitingQueue? m_MutexWaitingQueue;

    public event Action<string>? StartRenewFloating;

    public CrossProcessFloating(string floatingToken, ILogger logger)
    {
        m_FloatingToken = floatingToken;
        m_MutexWaitingQueue = new MutexWaitingQueue(m_FloatingToken, logger);
        m_MutexWaitingQueue.OnMutexAcquired += OnMutexAcquired;
    }

    public void Start()
    {
        m_MutexWaitingQueue!.GetInQueue();
    }

    private void OnMutexAcquired(object? sender, EventArgs e)
    {
        StartRenewFloating?.Invoke(m_FloatingToken);
    }

    /// <summary>
    /// Static check on the queue for this token, so it needs no instance.
    /// </summary>
    public static bool IsTracked(string leaseToken) => MutexWaitingQueue.IsUsed(leaseToken);

    public bool HasFile() => m_MutexWaitingQueue!.IsHoldingMutex;

    public bool QuitQueueAndCheckIfLast()
    {
        return m_MutexWaitingQueue!.QuitAndCheckIfLast();
    }

    public void Dispose()
    {
        if (m_MutexWaitingQueue != null)
        {
            m_MutexWaitingQueue.OnMutexAcquired -= OnMutexAcquired;
            m_MutexWaitingQueue.Dispose();
        }
    }
}
