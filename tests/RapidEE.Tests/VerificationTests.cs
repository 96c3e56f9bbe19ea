/*
 * Builds system and user variable trees and takes a snapshot of them through
 * TreeVerificationAdapter. It verifies that snapshot against a probe that knows only three
 * existing paths. It then applies the result back to the trees and checks that errors land on the
 * expected values and variables.
 */
using RapidEE.Models;
using RapidEE.Services;
using RapidEE.Services.Verification;
using RapidEE.ViewModels.Verification;

namespace RapidEE.Tests;

public class VerificationTests
{
    [Fact]
    public void MissingPathsMarkTheirValueAndVariableTheWayTheCoordinatorAppliesResults()
    {
        var exclusions = new ExclusionService();
        // NOCHECK is split but not checked, so its missing C:\gone must stay unflagged.
        exclusions.SetBehavior("NOCHECK", isSplit: true, isCheck: false);
        var trees = new Trees(
            [("Path", @"C:\there;C:\gone", VariableType.ExpandString),
             ("ROOT", @"C:\root", VariableType.String),
             ("NOCHECK", @"C:\gone", VariableType.String),
             ("LONG", new string('x', 8192), VariableType.String)],
            [("TOOLS", @"%ROOT%\tools", VariableType.ExpandString),
             ("BROKEN", @"%ROOT%\nothing", VariableType.ExpandString)],
            exclusions);
        var applied = 0;
        // The last callback counts how often results are applied; exactly one call is expected.
        var adapter = new TreeVerificationAdapter(() => trees.Sys, () => trees.User, exclusions, () => applied++);
        var service = new PathVerificationService(new KnownPathsProbe(@"C:\there", @"C:\root", @"C:\root\tools"));

        var job = adapter.CreateJob(7);
        var result = service.Verify(job.Snapshot, CancellationToken.None);
        job.Apply!(result);

        Assert.Equal(1, applied);
        var path = trees.SysVar("Path");
        Assert.True(path.HasErrors);
        // Path splits at the semicolon: C:\there exists, C:\gone does not.
        Assert.Equal([false, true], path.Values.Select(v => v.HasWrongPath));
        Assert.False(trees.SysVar("ROOT").HasErrors);
        Assert.False(trees.SysVar("NOCHECK").HasErrors);
        Assert.False(trees.SysVar("NOCHECK").Values[0].HasWrongPath);
        Assert.True(trees.SysVar("LONG").HasErrors);
        Assert.False(trees.UserVar("TOOLS").HasErrors);
        Assert.True(trees.UserVar("BROKEN").Values[0].HasWrongPath);
    }
}
