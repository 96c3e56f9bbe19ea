/*
 * Sets the calling thread's error mode to fail critical errors instead of showing a system dialog,
 * and restores the previous mode on disposal. Construction throws Win32Exception on failure, a
 * failed restore is only logged, and repeated Dispose calls do nothing.
 */
using Windows.Win32;
using Windows.Win32.System.Diagnostics.Debug;

namespace RapidEE.Services.Verification;

internal sealed class ThreadErrorModeScope : IDisposable
{
    private readonly THREAD_ERROR_MODE _oldMode;
    private bool _disposed;

    public ThreadErrorModeScope()
    {
        if (!PInvoke.SetThreadErrorMode(THREAD_ERROR_MODE.SEM_FAILCRITICALERRORS, out _oldMode))
            throw new System.ComponentModel.Win32Exception();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (!PInvoke.SetThreadErrorMode(_oldMode, out THREAD_ERROR_MODE _))
        {
            AppLog.WriteException("Restoring thread error mode failed",
                new System.ComponentModel.Win32Exception());
        }
    }
}
