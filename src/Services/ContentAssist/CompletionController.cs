/*
 * Drives inline autocompletion for one value editor. Recompute reads the text and caret, asks
 * ModeResolver whether the caret is inside a path or a %variable% reference, fills the candidate
 * list from PathEnumerator or VariableEnumerator, and records the range from _replaceFrom to
 * _replaceTo that a candidate will replace. Ghost shows the untyped rest of the current candidate.
 * Accept writes the candidate into the editor and switches to accept state, after which CycleNext
 * and CyclePrev swap neighbouring candidates into the same range. Recompute clears accept state
 * and every range, so it has to run again after each user edit.
 */
using System;
using System.Collections.Generic;

namespace RapidEE.Services.ContentAssist;

public sealed class CompletionController
{
    private bool _isExpandable;
    private IVariableSource? _sysTree;
    private IVariableSource? _userTree;

    private CompletionMode _mode;
    private int _replaceFrom;
    private int _replaceTo;
    /// <summary>
    /// Number of characters already typed of the current candidate; Ghost cuts this many off.
    /// </summary>
    private int _prefixLen;
    private IReadOnlyList<string> _candidates;
    private int _index;
    private bool _acceptState;
    private bool _hasExactMatch;
    private string? _committedText;

    public CompletionController(bool isExpandable, IVariableSource? sysTree, IVariableSource? userTree)
    {
        _isExpandable = isExpandable;
        _sysTree = sysTree;
        _userTree = userTree;
        _candidates = System.Array.Empty<string>();
    }

    public CompletionMode Mode => _mode;
    public IReadOnlyList<string> Candidates => _candidates;
    public int Index => _index;
    public bool AcceptState => _acceptState;
    /// <summary>
    /// Allows cycling straight after Recompute when the typed word already equals a candidate and
    /// nothing is left to show as ghost text.
    /// </summary>
    public bool CanCycleFromExactMatch =>
        !_acceptState
        && _hasExactMatch
        && _candidates.Count > 1
        && Ghost.Length == 0;
    public string? CommittedText => _committedText;

    public string Ghost
    {
        get
        {
            if (_acceptState)
            {
                return string.Empty;
            }

            if (_candidates.Count == 0)
            {
                return string.Empty;
            }

            // Example: after typing "%TE" with candidate "TEMP", the prefix length is 2 and the
            // ghost is "MP%".
            string full = _candidates[_index];
            if (_prefixLen > full.Length)
            {
                return string.Empty;
            }

            string suffix = full.Substring(_prefixLen);
            if (_mode == CompletionMode.Variable)
            {
                suffix += "%";
            }
            return suffix;
        }
    }

    public void Recompute(string text, int caret)
    {
        if (text == null)
        {
            text = string.Empty;
        }

        _acceptState = false;
        _hasExactMatch = false;
        _committedText = null;
        // Clamps the caret into the range 0 to text.Length.
        if (caret < 0) caret = 0;
        if (caret > text.Length) caret = text.Length;

        var resolution = ModeResolver.Determine(text, caret, _isExpandable);
        _mode = resolution.Mode;
        _replaceFrom = resolution.Anchor;
        _replaceTo = caret;
        _index = 0;

        switch (_mode)
        {
            case CompletionMode.Path:
            {
                string rawSegment = text.Substring(_replaceFrom, caret - _replaceFrom);
                _candidates = PathEnumerator.Enumerate(
                    rawSegment,
                    _isExpandable ? ResolveVariable : null);

                // Path candidates are bare names inside one directory, so the replacement starts
                // after the last separator. Example: "C:\Win" with anchor 0 has lastSep 2, so
                // _replaceFrom becomes 3 and _prefixLen 3.
                int lastSep = rawSegment.Replace('/', '\\').LastIndexOf('\\');
                if (lastSep < 0)
                {
                    // Without a separator there is no directory to list, so the list is emptied.
                    _candidates = System.Array.Empty<string>();
                    _prefixLen = 0;
                    break;
                }
                _replaceFrom = resolution.Anchor + lastSep + 1;
                _prefixLen = rawSegment.Length - (lastSep + 1);
                string exactPrefix = rawSegment.Substring(lastSep + 1);
                UpdateExactMatch(exactPrefix);
                break;
            }
            case CompletionMode.Variable:
            {
                string partial = text.Substring(_replaceFrom, caret - _replaceFrom);
                _candidates = VariableEnumerator.Enumerate(partial, _sysTree, _userTree);
                _prefixLen = partial.Length;
                UpdateExactMatch(partial);
                break;
            }
            default:
                _candidates = System.Array.Empty<string>();
                _prefixLen = 0;
                break;
        }
    }

    public bool CycleFromExactMatch(ITextEditor editor)
    {
        if (!CanCycleFromExactMatch)
        {
            return false;
        }

        // Switching to accept state before cycling means the first step replaces the exact match
        // with the next candidate.
        _acceptState = true;
        return Cycle(editor, +1);
    }

    public bool Accept(ITextEditor editor)
    {
        if (_candidates.Count == 0) return false;
        return ReplaceWithCurrentCandidate(editor);
    }

    public bool CycleNext(ITextEditor editor) => Cycle(editor, +1);
    public bool CyclePrev(ITextEditor editor) => Cycle(editor, -1);

    private bool Cycle(ITextEditor editor, int delta)
    {
        if (!_acceptState || _candidates.Count == 0) return false;
        // Wraps around in both directions; adding Count keeps the sum non-negative when stepping
        // back from index 0.
        _index = (_index + delta + _candidates.Count) % _candidates.Count;
        return ReplaceWithCurrentCandidate(editor);
    }

    private bool ReplaceWithCurrentCandidate(ITextEditor editor)
    {
        string candidate = _candidates[_index];
        if (_mode == CompletionMode.Variable)
        {
            candidate += "%";
        }

        string text = editor.Text ?? string.Empty;
        // Gives up if the editor's text no longer covers the stored range.
        if (_replaceFrom < 0 || _replaceTo > text.Length || _replaceFrom > _replaceTo)
        {
            return false;
        }

        string newText = text.Substring(0, _replaceFrom) + candidate + text.Substring(_replaceTo);
        editor.Text = newText;
        text = editor.Text ?? string.Empty;
        // The range now spans the inserted candidate, so the next cycle overwrites it instead of
        // appending. It is clamped in case the editor changed the text it was given.
        _replaceTo = _replaceFrom + candidate.Length;
        if (_replaceTo > text.Length)
        {
            _replaceTo = text.Length;
        }
        editor.CaretIndex = _replaceTo;
        // Stores the text as read back from the editor after the write.
        _committedText = editor.Text;
        _acceptState = true;
        return true;
    }

    private void UpdateExactMatch(string prefix)
    {
        for (int i = 0; i < _candidates.Count; i++)
        {
            // An exact match needs the same length as the typed prefix and the same text, ignoring
            // case; the first match becomes the current index.
            if (_candidates[i].Length == _prefixLen &&
                string.Equals(_candidates[i], prefix, StringComparison.OrdinalIgnoreCase))
            {
                _index = i;
                _hasExactMatch = true;
                return;
            }
        }
        _hasExactMatch = false;
    }

    private string? ResolveVariable(string name)
    {
        // Asks the system source first, and the user source only if the system one is missing or
        // returns null.
        return _sysTree?.ResolveVariable(name) ?? _userTree?.ResolveVariable(name);
    }
}
