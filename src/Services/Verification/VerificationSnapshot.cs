/*
 * Immutable inputs for one verification pass: a revision echoed into the result and per-tree
 * variable lists whose flags, values and load order drive the checks.
 */
using RapidEE.Models;

namespace RapidEE.Services.Verification;

internal sealed record VerificationSnapshot(
    long Revision,
    IReadOnlyList<VariableVerificationInput> SystemVariables,
    IReadOnlyList<VariableVerificationInput> UserVariables);

internal sealed record VariableVerificationInput(
    string Name,
    string CombinedValue,
    VariableType VariableType,
    int LoadOrder,
    bool CheckPaths,
    bool SplitValues,
    IReadOnlyList<ValueVerificationInput> Values);

internal sealed record ValueVerificationInput(string Text);
