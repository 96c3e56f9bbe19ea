/*
 * Verification outcome for one revision: whether each system and user variable has errors, and
 * whether each of its values has a wrong path.
 */
using System.Collections.Generic;

namespace RapidEE.Services.Verification;

internal sealed record VerificationResult(
    long Revision,
    IReadOnlyList<VariableVerificationResult> SystemVariables,
    IReadOnlyList<VariableVerificationResult> UserVariables);

internal sealed record VariableVerificationResult(
    bool HasErrors,
    IReadOnlyList<ValueVerificationResult> Values);

internal sealed record ValueVerificationResult(bool HasWrongPath);
