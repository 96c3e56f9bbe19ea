/*
 * Runs path verification in the background on snapshots captured from current state and hands each
 * result back on the UI dispatcher, dropping stale ones. A content change bumps a revision
 * counter, cancels and detaches running jobs, and starts a fresh capture. A periodic request adds
 * a capture only if none exists for the current revision. Up to eight runs may be active,
 * cancelled ones counted until they finish; at most one further job waits in a pending slot, where
 * a newer job replaces an older one. WhenIdle completes when nothing is active or pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace RapidEE.Services.Verification;

/// <summary>
/// Apply is settable so a superseded job can be detached; CompleteOnDispatcher never delivers a
/// result when Apply is null.
/// </summary>
internal sealed class VerificationJob
{
    public VerificationJob(VerificationSnapshot snapshot, Action<VerificationResult> apply)
        => (Snapshot, Apply) = (snapshot, apply);

    public VerificationSnapshot Snapshot { get; }
    public Action<VerificationResult>? Apply { get; set; }
}

internal sealed class VerificationCoordinator : IDisposable
{
    internal const int MaxConcurrentVerifications = 8;

    private readonly Dispatcher _dispatcher;
    private readonly IPathVerificationService _service;
    private readonly Func<long, VerificationJob> _capture;
    private readonly Action<string, Exception> _reportError;
    /// <summary>
    /// Errors already reported, so a repeated failure is logged once until a result is applied;
    /// locked because ReportError can run off the dispatcher thread.
    /// </summary>
    private readonly HashSet<(string Operation, Type ExceptionType, int HResult)> _reportedErrors = new();
    /// <summary>
    /// Runs keyed by run id; only CompleteOnDispatcher removes entries.
    /// </summary>
    private readonly Dictionary<long, ActiveVerificationRun> _active = new();
    private VerificationJob? _pending;
    private long _revision;
    private long _nextRunId;
    private bool _disposed;
    /// <summary>
    /// Starts completed so WhenIdle reads as idle before any request.
    /// </summary>
    private TaskCompletionSource<object?> _whenIdle = CompletedSource();

    public VerificationCoordinator(
        Dispatcher dispatcher,
        IPathVerificationService service,
        Func<long, VerificationJob> capture,
        Action<string, Exception>? reportError = null)
    {
        _dispatcher = dispatcher;
        _service = service;
        _capture = capture;
        _reportError = reportError ?? AppLog.WriteException;
    }

    internal Task WhenIdle => _whenIdle.Task;
    internal long Revision => _revision;

    public void RequestContentVerification()
    {
        if (_disposed) return;
        _revision++;
        // Cancelling also nulls Apply, so a run that finishes anyway cannot deliver the old
        // result.
        CancelActiveRuns();
        ClearPending();
        Enqueue(_capture(_revision));
    }

    public void RequestPeriodicVerification()
    {
        if (_disposed) return;
        // Skips when a run or pending job already covers the current revision, so periodic ticks
        // do not pile up duplicate work.
        if (_active.Values.Any(run => run.Job.Snapshot.Revision == _revision) ||
            _pending?.Snapshot.Revision == _revision) return;
        Enqueue(_capture(_revision));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ClearPending();
        CancelActiveRuns();
        // Awaiters of WhenIdle see cancellation; if it had already completed this has no effect.
        _whenIdle.TrySetCanceled();
    }

    private void Enqueue(VerificationJob job)
    {
        MarkBusy();
        // Cancelled runs still count until they complete on the dispatcher, so a burst of content
        // changes can leave the new job pending.
        if (_active.Count < MaxConcurrentVerifications) { Start(job); return; }
        // Only one job waits; the older pending job is detached and dropped.
        ClearPending();
        _pending = job;
    }

    private void Start(VerificationJob job)
    {
        var run = new ActiveVerificationRun(++_nextRunId, job);
        _active.Add(run.RunId, run);
        // Not awaited; ExecuteAsync catches its own failures and routes them to the dispatcher
        // step.
        _ = ExecuteAsync(run);
    }

    private async Task ExecuteAsync(ActiveVerificationRun run)
    {
        VerificationResult? result = null;
        Exception? error = null;
        try
        {
            try
            {
                // Returns control to Start before any work begins.
                await Task.Yield();
                run.Cancellation.Token.ThrowIfCancellationRequested();
                result = await Task.Run(
                    () => _service.Verify(run.Job.Snapshot, run.Cancellation.Token), run.Cancellation.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (run.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // This includes cancellation not caused by this run's own token.
                error = exception;
            }

            // Runs after success, failure or cancellation alike, so the run can be removed from
            // _active and a pending job started.
            await CompleteOnDispatcherAsync(run, result, error).ConfigureAwait(false);
        }
        finally
        {
            // Disposed only after the dispatcher step, which still reads IsCancellationRequested.
            run.Cancellation.Dispose();
        }
    }

    private async Task CompleteOnDispatcherAsync(
        ActiveVerificationRun run, VerificationResult? result, Exception? error)
    {
        try
        {
            // A cancelled invoke during dispatcher shutdown is ignored; other failures are
            // reported.
            await _dispatcher.InvokeAsync(() => CompleteOnDispatcher(run, result, error)).Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
        }
        catch (Exception exception)
        {
            ReportError("Verification dispatcher completion failed", exception);
        }
    }

    private void CompleteOnDispatcher(ActiveVerificationRun run, VerificationResult? result, Exception? error)
    {
        // Prevents completing the same run twice.
        if (!_active.Remove(run.RunId)) return;
        try
        {
            // A result is applied only if the coordinator is live, the run is neither cancelled
            // nor detached, and its revision matches; with _revision 4, a result for revision 3 is
            // dropped.
            if (error != null)
                ReportError("Path verification failed", error);
            else if (result != null && !_disposed && !run.Cancellation.IsCancellationRequested &&
                run.Job.Apply != null && result.Revision == _revision)
            {
                run.Job.Apply(result);
                // After a successful apply, earlier error keys are forgotten, so a recurring
                // failure is reported again.
                lock (_reportedErrors) _reportedErrors.Clear();
            }
        }
        catch (Exception exception)
        {
            ReportError("Applying path verification result failed", exception);
        }

        // Moves the pending job into the slot this run freed.
        if (!_disposed && _pending != null && _active.Count < MaxConcurrentVerifications)
        {
            var next = _pending;
            _pending = null;
            Start(next);
        }
        // Completes WhenIdle only when this was the last run and nothing waits.
        CompleteWhenIdleIfNeeded();
    }

    private void ReportError(string operation, Exception error)
    {
        // Keyed by operation, exception type and HResult, so errors differing only in message text
        // count as one.
        lock (_reportedErrors)
            if (!_reportedErrors.Add((operation, error.GetType(), error.HResult))) return;
        _reportError(operation, error);
    }

    private void CancelActiveRuns()
    {
        foreach (var run in _active.Values)
        {
            run.Job.Apply = null;
            run.Cancellation.Cancel();
        }
    }

    private void ClearPending()
    {
        if (_pending == null) return;
        _pending.Apply = null;
        _pending = null;
    }

    private void MarkBusy()
    {
        // A completed source is replaced so new awaiters wait for this work; an unfinished one is
        // reused.
        if (_whenIdle.Task.IsCompleted)
            _whenIdle = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private void CompleteWhenIdleIfNeeded()
    {
        if (_active.Count == 0 && _pending == null) _whenIdle.TrySetResult(null);
    }

    private static TaskCompletionSource<object?> CompletedSource()
    {
        var source = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult(null);
        return source;
    }

    /// <summary>
    /// Pairs a job with its own cancellation source; the id keys _active and comes from the
    /// increasing _nextRunId.
    /// </summary>
    private sealed class ActiveVerificationRun
    {
        public ActiveVerificationRun(long runId, VerificationJob job)
            => (RunId, Job, Cancellation) = (runId, job, new CancellationTokenSource());
        public long RunId { get; }
        public VerificationJob Job { get; }
        public CancellationTokenSource Cancellation { get; }
    }
}
