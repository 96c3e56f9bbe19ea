/*
 * Declares a cancellable check that turns a verification snapshot into a result.
 */
namespace RapidEE.Services.Verification;

internal interface IPathVerificationService
{
    VerificationResult Verify(VerificationSnapshot snapshot, CancellationToken cancellationToken);
}
