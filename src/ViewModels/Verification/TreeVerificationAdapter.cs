using RapidEE.Models;
using RapidEE.Services;
using RapidEE.Services.Verification;

namespace RapidEE.ViewModels.Verification;

/// <summary>
/// Joins the two trees to the verification coordinator: a job captures both trees as plain inputs
/// for the background check, and its apply step writes the results back onto the same variable and
/// value instances on the UI thread.
/// </summary>
internal sealed class TreeVerificationAdapter(
    Func<VariableTreeViewModel> sysTree,
    Func<VariableTreeViewModel> userTree,
    ExclusionService exclusions,
    Action applied)
{
    public VerificationJob CreateJob(long revision)
    {
        List<EnvironmentVariable> sysVariables = [.. sysTree().Variables];
        List<EnvironmentVariable> userVariables = [.. userTree().Variables];
        var sysValues = sysVariables.Select(variable => variable.Values.ToArray()).ToList();
        var userValues = userVariables.Select(variable => variable.Values.ToArray()).ToList();

        var snapshot = new VerificationSnapshot(revision, Capture(sysVariables), Capture(userVariables));
        return new VerificationJob(snapshot, result =>
        {
            Apply(sysVariables, sysValues, result.SystemVariables);
            Apply(userVariables, userValues, result.UserVariables);
            applied();
        });
    }

    private List<VariableVerificationInput> Capture(List<EnvironmentVariable> variables) =>
        [.. variables.Select(variable => new VariableVerificationInput(
            variable.Name,
            variable.GetCombinedValue(),
            variable.VariableType,
            variable.LoadOrder,
            exclusions.IsCheck(variable.Name),
            exclusions.IsSplit(variable.Name),
            [.. variable.Values.Select(value => new ValueVerificationInput(value.Text))]))];

    /// <summary>
    /// Results come back in the order the inputs were captured. The coordinator drops results of
    /// stale revisions, so the captured instances still hold the checked content here.
    /// </summary>
    private static void Apply(
        List<EnvironmentVariable> variables,
        List<VariableValue[]> values,
        IReadOnlyList<VariableVerificationResult> results)
    {
        for (var i = 0; i < variables.Count && i < results.Count; i++)
        {
            variables[i].SetHasErrors(results[i].HasErrors);
            for (var j = 0; j < values[i].Length && j < results[i].Values.Count; j++)
            {
                values[i][j].SetHasWrongPath(results[i].Values[j].HasWrongPath);
            }
        }
    }
}
