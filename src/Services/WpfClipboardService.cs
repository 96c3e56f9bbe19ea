/*
 * Wraps the WPF clipboard for plain text and for the variable format, raising Changed after each
 * local write and whenever Windows reports a clipboard update to the attached window. Attach must
 * run before the window's handle is created, because the listener is only registered in the
 * SourceInitialized handler, which hooks the window procedure and calls
 * AddClipboardFormatListener. Detach unhooks the window events, removes the listener if
 * registration succeeded and drops the hook; it also runs when the window closes. Only one window
 * is attached at a time.
 */
using RapidEE.Models;
using System.Windows;
using System.Windows.Interop;
using Windows.Win32;
using Windows.Win32.Foundation;
using WpfClipboard = System.Windows.Clipboard;

namespace RapidEE.Services;

public sealed class WpfClipboardService : IClipboardService
{
    /// <summary>
    /// Message id of WM_CLIPBOARDUPDATE, sent to registered clipboard format listeners.
    /// </summary>
    private const int WmClipboardUpdate = 0x031D;

    private Window? _window;
    private HwndSource? _source;
    /// <summary>
    /// True only when AddClipboardFormatListener succeeded, so Detach removes only a listener that
    /// was actually registered.
    /// </summary>
    private bool _isListening;

    public event EventHandler? Changed;

    public bool ContainsText
    {
        get => WpfClipboard.ContainsText();
    }

    public bool ContainsVariable
    {
        get => ClipboardVariableFormat.ContainsVariable();
    }

    public string? GetText()
    {
        return WpfClipboard.ContainsText() ? WpfClipboard.GetText() : null;
    }

    public ClipboardVariableFormat.VariableData? GetVariable()
    {
        return ClipboardVariableFormat.TryGetVariable();
    }

    public void SetText(string text)
    {
        WpfClipboard.SetText(text);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetVariable(string name, List<string> values, VariableType type)
    {
        ClipboardVariableFormat.CopyVariable(name, values, type);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Attach(Window window)
    {
        // Attaching the same window again is a no-op; a different window first detaches the
        // previous one.
        if (_window == window)
            return;
        Detach();
        _window = window;
        _window.SourceInitialized += OnSourceInitialized;
        _window.Closed += OnWindowClosed;
    }

    public void Detach()
    {
        if (_window != null)
        {
            _window.SourceInitialized -= OnSourceInitialized;
            _window.Closed -= OnWindowClosed;
            _window = null;
        }

        if (_source != null)
        {
            if (_isListening)
                PInvoke.RemoveClipboardFormatListener((HWND)_source.Handle);
            _source.RemoveHook(WndProc);
            _source = null;
        }
        _isListening = false;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (_window == null)
            return;
        _source = PresentationSource.FromVisual(_window) as HwndSource;
        if (_source == null)
            return;
        _source.AddHook(WndProc);
        _isListening = PInvoke.AddClipboardFormatListener((HWND)_source.Handle);
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        Detach();
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmClipboardUpdate)
            Changed?.Invoke(this, EventArgs.Empty);
        // The handled flag is left false, so WPF keeps processing every message, including
        // clipboard updates.
        return nint.Zero;
    }
}
