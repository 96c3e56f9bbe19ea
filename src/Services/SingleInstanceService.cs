using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace RapidEE.Services;

/// <summary>
/// Enforces single-instance execution using a named mutex.
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    private const string MUTEX_NAME = "RapidEnvironmentEditor";
    /// <summary>
    /// The same string yields the same message id in every process, so both instances agree on it.
    /// </summary>
    internal static readonly uint WM_SHOWME = PInvoke.RegisterWindowMessage("WM_RAPIDEE_SHOWME");

    private Mutex? _mutex;
    private bool _ownsMutex;

    /// <summary>
    /// Tries to acquire the mutex. Returns <c>true</c> when this is the only running instance.
    /// If another instance is already running, posts WM_RAPIDEE_SHOWME so it can bring itself to
    /// the foreground, then returns <c>false</c>.
    /// </summary>
    public bool TryAcquire()
    {
        // _ownsMutex is true only when this call created the mutex; only then does Dispose release
        // it.
        _mutex = new Mutex(true, MUTEX_NAME, out _ownsMutex);

        if (!_ownsMutex)
        {
            // Broadcast to all top-level windows; the running instance must handle WM_SHOWME
            // itself.
            PInvoke.PostMessage(HWND.HWND_BROADCAST, WM_SHOWME, 0, 0);
            return false;
        }

        return true;
    }

    public void Dispose()
    {
        if (_ownsMutex)
        {
            // Cleared first so a second Dispose does not release again.
            _ownsMutex = false;
            _mutex?.ReleaseMutex();
        }

        _mutex?.Dispose();
        _mutex = null;
    }
}
