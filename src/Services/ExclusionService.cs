/*
 * Stores per-variable overrides of two flags, split and check, keyed case-insensitively by name,
 * and raises Changed only when the stored set actually changes.
 */
using RapidEE.Models;

namespace RapidEE.Services;

/// <summary>
/// Manages the list of variable-name exclusions: per-name overrides for Path or Edit Mode.
/// Notifies subscribers when the set changes.
/// </summary>
public sealed class ExclusionService
{
    private readonly Dictionary<string, ExclusionEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler? Changed;

    public void SetBehavior(string name, bool isSplit, bool isCheck)
    {
        bool existed = _entries.TryGetValue(name, out ExclusionEntry? entry);
        // Both flags true is the default, so this setting removes any override instead of storing
        // one. An identical existing entry is left in place and no event is raised.
        if (isSplit && isCheck)
        {
            if (existed)
            {
                _ = _entries.Remove(name);
                NotifyChange();
            }
            return;
        }
        if (entry is not null && entry.IsSplit == isSplit && entry.IsCheck == isCheck)
            return;
        _entries[name] = new ExclusionEntry(name, isSplit, isCheck);
        NotifyChange();
    }

    public bool ContainsKey(string name) => _entries.ContainsKey(name);
    /// <summary>
    /// Names without an entry report true for both flags, which matches the default that
    /// SetBehavior never stores.
    /// </summary>
    public bool IsSplit(string name) => !_entries.TryGetValue(name, out ExclusionEntry? entry) || entry.IsSplit;
    public bool IsCheck(string name) => !_entries.TryGetValue(name, out ExclusionEntry? entry) || entry.IsCheck;
    public ExclusionEntry? GetEntry(string name) => _entries.TryGetValue(name, out ExclusionEntry? entry) ? entry : null;

    public List<string> GetKeys()
    {
        List<string> keys = [.. _entries.Keys];
        keys.Sort(StringComparer.OrdinalIgnoreCase);
        return keys;
    }

    private void NotifyChange() => Changed?.Invoke(this, EventArgs.Empty);
}
