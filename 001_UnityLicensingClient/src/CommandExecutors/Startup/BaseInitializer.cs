/*
 * Base class for startup work that runs on its own thread. Initialize starts a thread that calls
 * the subclass's InitializeImpl. On success it sets InitializationCompleted, and it logs how long
 * the work took. Subclasses register the objects they create through AddDisposable. Dispose waits
 * a bounded time for the thread, then disposes the registered objects in the order they were
 * added. Any error during disposal is logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Client.CommandExecutors.Startup;

// ReSharper disable once InconsistentNaming
public abstract class BaseInitializer : IDisposable
{
    /// <summary>
    /// Maximum wait in milliseconds for the initialization thread in Dispose.
    /// </summary>
    private const int k_JoinTimeout = 2000;
    protected readonly IServiceProvider ServiceProvider;
    protected readonly ILogger Logger;
    
    private readonly IList<IDisposable> _disposables = new List<IDisposable>();

    private Thread _initializationThread;
    private Stopwatch _initializationStopwatch;

    internal bool m_Disposed;
    protected BaseInitializer(IServiceProvider serviceProvider, ILogger<BaseInitializer> logger)
    {
        ServiceProvider = serviceProvider;
        Logger = logger;
    }

    public void Initialize()
    {
        Logger.LogDebug("Starting initialization of {Type}", GetType().Name);
        _initializationStopwatch = Stopwatch.StartNew();
        
        _initializationThread = new Thread(() =>
        {
            try
            {
                InitializeImpl();
                // Set only after InitializeImpl returns normally; it stays false when
                // InitializeImpl throws.
                InitializationCompleted = true;
                Logger.LogDebug("Initialization of {Type} completed in {ElapsedMilliseconds} ms", GetType().Name, _initializationStopwatch.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Initialization of {Type} failed with an exception.", GetType().Name);
                // The exception is logged and then rethrown, so it leaves the initialization
                // thread.
                throw;
            }
            finally
            {
                // The stopwatch is stopped on both success and failure.
                _initializationStopwatch.Stop();
            }
        });
        _initializationThread.Start();
    }
    
    protected abstract void InitializeImpl();

    public bool InitializationCompleted { get; private set; }

    /// <summary>
    /// Null is ignored, so subclasses can pass the result of GetService directly without checking
    /// it.
    /// </summary>
    protected void AddDisposable(IDisposable disposable)
    {
        if (disposable != null)
        {
            _disposables.Add(disposable);
        }
    }

    public virtual void Dispose()
    {
        try
        {
            var stopwatch = Stopwatch.StartNew();
            // If initialization is still running after the timeout, disposal goes ahead anyway. If
            // Initialize was never called, the null-conditional skips the join.
            _initializationThread?.Join(k_JoinTimeout);
            Logger.LogDebug("Joining initialization thread took {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
            
            // Disposal follows registration order. The first disposable that throws ends the loop,
            // and the catch below logs the exception.
            foreach (var disposable in _disposables)
            {
                disposable.Dispose();
            }
            
            Logger.LogDebug("Disposing {Type} took {ElapsedMilliseconds} ms", GetType().Name, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "An unexpected error occurred while disposing {Type}. Exception: {Exception}", GetType().Name, e);
        }
        finally
        {
            // These run even when disposal threw, so the instance is always marked as disposed.
            m_Disposed = true;
            _initializationThread = null;
        }
    }
}
