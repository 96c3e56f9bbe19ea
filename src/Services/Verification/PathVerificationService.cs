/*
 * Flags variables whose values look like paths that do not exist, checking system variables before
 * user ones and stamping the result with the snapshot's revision. Values are first expanded
 * against both variable trees, then optionally split into several paths, each checked through the
 * probe, which defaults to the real file system. A variable is flagged when any value has a
 * missing path or when its combined value exceeds the command-line length warning threshold.
 * Cancellation is checked between variables, values and split paths and surfaces as
 * OperationCanceledException.
 */
using RapidEE.Models;
using RapidEE.Services.VariableResolution;

namespace RapidEE.Services.Verification;

internal sealed class PathVerificationService(IPathVerificationProbe? probe = null) : IPathVerificationService
{
    /// <summary>
    /// Any other probe can be passed in place of the file system one.
    /// </summary>
    private readonly IPathVerificationProbe _probe = probe ?? new FileSystemPathVerificationProbe();

    public VerificationResult Verify(VerificationSnapshot snapshot, CancellationToken cancellationToken)
    {
        PathValueResolver resolver = new(snapshot);
        IReadOnlyList<VariableVerificationResult> systemVariables = VerifyTree(
            snapshot.SystemVariables, VariableTreeKind.System, resolver, cancellationToken);
        IReadOnlyList<VariableVerificationResult> userVariables = VerifyTree(
            snapshot.UserVariables, VariableTreeKind.User, resolver, cancellationToken);
        return new(snapshot.Revision, systemVariables, userVariables);
    }

    private IReadOnlyList<VariableVerificationResult> VerifyTree(
        IReadOnlyList<VariableVerificationInput> variables,
        VariableTreeKind treeKind,
        PathValueResolver resolver,
        CancellationToken cancellationToken)
    {
        List<VariableVerificationResult> results = new(variables.Count);
        foreach (VariableVerificationInput variable in variables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An overlong combined value flags the variable even when every path exists.
            bool hasWrongPath = variable.CombinedValue.Length > PathUtils.CmdValueLengthWarningThreshold;
            List<ValueVerificationResult> values = new(variable.Values.Count);
            foreach (ValueVerificationInput value in variable.Values)
            {
                ValueVerificationResult result = VerifyValue(
                    variable, value, treeKind, resolver, cancellationToken);
                values.Add(result);
                // Every value is still checked so each gets its own result, but one wrong value is
                // enough to flag the whole variable.
                hasWrongPath |= result.HasWrongPath;
            }
            results.Add(new(hasWrongPath, values));
        }
        return results;
    }

    private ValueVerificationResult VerifyValue(
        VariableVerificationInput variable,
        ValueVerificationInput value,
        VariableTreeKind treeKind,
        PathValueResolver resolver,
        CancellationToken cancellationToken)
    {
        // Variables not marked for checking never report wrong values, whatever their text.
        if (!variable.CheckPaths)
            return new(HasWrongPath: false);
        string resolved = resolver.Resolve(variable, value.Text, treeKind);
        cancellationToken.ThrowIfCancellationRequested();
        // An unsplit value is tested as one path after expansion.
        if (!variable.SplitValues)
            return new(HasWrongPath: HasWrongPath(resolved));
        foreach (string path in PathUtils.SplitStrings(resolved))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The first missing path ends the scan for this value.
            if (HasWrongPath(path))
                return new(HasWrongPath: true);
        }
        return new(HasWrongPath: false);
    }

    private bool HasWrongPath(string path)
    {
        // Text that does not resemble a path is never flagged.
        if (!PathUtils.IsLikePath(path))
            return false;
        // A wildcard path counts as valid when at least one file matches it.
        if (path.Contains('*') || path.Contains('?'))
            return !_probe.WildcardFileExists(path);
        // A path is valid if it exists as either a directory or a file.
        return !_probe.DirectoryExists(path) && !_probe.FileExists(path);
    }

    private sealed class PathValueResolver
    {
        private readonly VariableExpansionResolver _expansion;
        private readonly string _userHomeDrive;

        public PathValueResolver(VerificationSnapshot snapshot)
        {
            // Expansion sees each variable's combined value, with each tree ordered by LoadOrder.
            _expansion = new(
                VariableExpansionEntry.Project(InLoadOrder(snapshot.SystemVariables),
                    variable => new(variable.Name, variable.CombinedValue, variable.VariableType)),
                VariableExpansionEntry.Project(InLoadOrder(snapshot.UserVariables),
                    variable => new(variable.Name, variable.CombinedValue, variable.VariableType)));
            // Takes the first user variable named HOMEDRIVE, or an empty string when there is
            // none.
            _userHomeDrive = snapshot.UserVariables
                .FirstOrDefault(variable => string.Equals(
                    variable.Name, "HOMEDRIVE", StringComparison.OrdinalIgnoreCase))
                ?.CombinedValue ?? string.Empty;
        }

        private static IEnumerable<VariableVerificationInput> InLoadOrder(
            IReadOnlyList<VariableVerificationInput> variables)
        {
            return variables.OrderBy(static variable => variable.LoadOrder);
        }

        public string Resolve(
            VariableVerificationInput variable,
            string value,
            VariableTreeKind treeKind)
        {
            // Null or empty values are returned unchanged.
            if (string.IsNullOrEmpty(value))
                return value;
            // A user HOMEPATH is prefixed with the user HOMEDRIVE instead of being expanded, so
            // "C:" plus "\Users\x" gives "C:\Users\x".
            if (treeKind == VariableTreeKind.User
                && string.Equals(variable.Name, "HOMEPATH", StringComparison.OrdinalIgnoreCase))
            {
                return _userHomeDrive + value;
            }
            return _expansion.Resolve(variable.Name, value, variable.VariableType, treeKind);
        }
    }
}
