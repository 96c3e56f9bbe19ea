/*
 * Provides in-memory versions of the registry, a command-line environment key, a file system probe
 * and a text editor. It also provides Trees, which wires a system and a user VariableTreeViewModel
 * to one exclusion set and a shared history coordinator. Each history step captures both trees'
 * contents and selections, and Restore hands them back to each tree.
 */
using Microsoft.Win32;
using RapidEE.Models;
using RapidEE.Services;
using RapidEE.Services.ContentAssist;
using RapidEE.Services.Verification;
using RapidEE.ViewModels;

// Several tests switch the process-wide UI culture, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RapidEE.Tests;

/// <summary>
/// Registry contents held in memory: loads them the way RegistryService does and records saves.
/// </summary>
internal sealed class InMemoryRegistry(params (string Name, string Value, VariableType Type)[] entries) : IRegistryService
{
    public List<EnvironmentVariable>? Saved { get; private set; }

    public List<EnvironmentVariable> Load(ExclusionService exclusions)
    {
        // LoadOrder numbers the entries in the given order, starting at 0.
        var loadOrder = 0;
        var variables = new List<EnvironmentVariable>();
        foreach (var (name, value, type) in entries)
        {
            var variable = new EnvironmentVariable(name, type);
            // The combined text is split into values only when the exclusion set allows splitting
            // for that name.
            variable.SetCombinedValue(value, exclusions.IsSplit(name));
            variable.SetSpecialHandling(exclusions.IsSplit(name), exclusions.IsCheck(name));
            // Any name with an exclusion entry counts as excluded, whatever its flags.
            variable.SetIsExcluded(exclusions.ContainsKey(name));
            variable.LoadOrder = loadOrder++;
            variables.Add(variable);
        }
        return variables;
    }

    /// <summary>
    /// Copies the sequence at save time, so later edits do not change Saved.
    /// </summary>
    public void Save(IEnumerable<EnvironmentVariable> variables) => Saved = [.. variables];

    public IReadOnlyDictionary<string, string> LoadUserShellFolders() => new Dictionary<string, string>();
}

/// <summary>
/// What MainViewModel builds around its trees: one exclusion set, a system and a user tree, and a
/// history coordinator whose capture and restore do what MainViewModel.CaptureSnapshot and
/// RestoreSnapshot do.
/// </summary>
internal sealed class Trees
{
    public ExclusionService Exclusions { get; }
    public InMemoryRegistry SysRegistry { get; }
    public InMemoryRegistry UserRegistry { get; }
    public UndoRedoService UndoRedo { get; } = new();
    public HistoryTransactionCoordinator History { get; }
    public VariableTreeViewModel Sys { get; }
    public VariableTreeViewModel User { get; }

    public Trees(
        (string, string, VariableType)[] system,
        (string, string, VariableType)[] user,
        ExclusionService? exclusions = null,
        Func<string, string?>? environment = null)
    {
        Exclusions = exclusions ?? new ExclusionService();
        SysRegistry = new InMemoryRegistry(system);
        UserRegistry = new InMemoryRegistry(user);
        // Capture and Restore read Sys and User only when they are called, which lets the
        // coordinator be built before the trees.
        History = new HistoryTransactionCoordinator(UndoRedo, Capture, Restore);
        environment ??= _ => null;
        Sys = new VariableTreeViewModel(SysRegistry, Exclusions, History, environment);
        // Only the user tree is flagged, and it resolves variable references through the system
        // tree.
        User = new VariableTreeViewModel(UserRegistry, Exclusions, History, environment) { IsUserTree = true };
        User.ResolvingTree = Sys;
        Sys.LoadFromRegistry();
        User.LoadFromRegistry();
        // Loading is not an undo step and counts as saved, so each test starts with nothing to
        // undo and no modified flag.
        History.Reset(markSaved: true);
    }

    /// <summary>
    /// Matches the name exactly, case included, and throws unless exactly one variable matches.
    /// </summary>
    public EnvironmentVariable SysVar(string name) => Sys.Variables.Single(v => v.Name == name);
    public EnvironmentVariable UserVar(string name) => User.Variables.Single(v => v.Name == name);

    public static string[] Texts(EnvironmentVariable variable) => [.. variable.Values.Select(v => v.Text)];

    private UndoSnapshot Capture()
    {
        // The selection is kept as a variable name and a value index rather than references,
        // because restoring replaces the objects.
        var sys = new TreeSelection(Sys.SelectedVariable?.Name, IndexOf(Sys.SelectedVariable, Sys.SelectedValue));
        var user = new TreeSelection(User.SelectedVariable?.Name, IndexOf(User.SelectedVariable, User.SelectedValue));
        // The same selections fill both selection pairs of the snapshot.
        return new UndoSnapshot(TreeCheckpoint.From(Sys.Variables), TreeCheckpoint.From(User.Variables), sys, user, sys, user);
    }

    private void Restore(UndoSnapshot snapshot)
    {
        // Each tree is restored with its focused variable and focused value index.
        Sys.RestoreFrom(snapshot.SystemVariables, snapshot.FocusedSysVariable, snapshot.FocusedSysValueIndex);
        User.RestoreFrom(snapshot.UserVariables, snapshot.FocusedUserVariable, snapshot.FocusedUserValueIndex);
    }

    /// <summary>
    /// Finds the value's position in the variable by reference; returns null when either is null or
    /// the value is not among the variable's values.
    /// </summary>
    private static int? IndexOf(EnvironmentVariable? variable, VariableValue? value)
    {
        if (variable is null || value is null)
            return null;
        for (var i = 0; i < variable.Values.Count; i++)
            if (ReferenceEquals(variable.Values[i], value))
                return i;
        return null;
    }
}

/// <summary>
/// One environment key in memory, as the command line sees it.
/// </summary>
internal sealed class InMemoryStore : ICommandLineEnvironmentStore
{
    /// <summary>
    /// Names ignore case, so a differently cased name reaches the same entry.
    /// </summary>
    public Dictionary<string, (string Value, RegistryValueKind Kind)> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing name reads as empty text and a null kind; the tests use the null kind to detect a
    /// deletion.
    /// </summary>
    public string GetValue(string name) => Values.TryGetValue(name, out var entry) ? entry.Value : string.Empty;

    public RegistryValueKind? GetValueKind(string name) => Values.TryGetValue(name, out var entry) ? entry.Kind : null;

    public IReadOnlyList<(string Name, string Value, RegistryValueKind Kind)> GetValues() =>
        [.. Values.Select(pair => (pair.Key, pair.Value.Value, pair.Value.Kind))];

    public void SetValue(string name, string value, RegistryValueKind kind) => Values[name] = (value, kind);

    public void DeleteValue(string name) => Values.Remove(name);

    /// <summary>
    /// Nothing is held that needs releasing.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>
/// A file system that holds exactly the given paths.
/// </summary>
internal sealed class KnownPathsProbe(params string[] paths) : IPathVerificationProbe
{
    /// <summary>
    /// Only the listed directories exist; every file and wildcard lookup fails.
    /// </summary>
    private readonly HashSet<string> _paths = new(paths, StringComparer.OrdinalIgnoreCase);

    public bool DirectoryExists(string path) => _paths.Contains(path);

    public bool FileExists(string path) => false;

    public bool WildcardFileExists(string path) => false;
}

/// <summary>
/// Holds only text and caret, which is all the completion controller reads and rewrites.
/// </summary>
internal sealed class TextEditor : ITextEditor
{
    public string Text { get; set; } = string.Empty;

    public int CaretIndex { get; set; }
}
