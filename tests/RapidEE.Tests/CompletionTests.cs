/*
 * Checks CompletionController's variable completion after an unclosed percent sign. It covers
 * candidates drawn from both trees, the ghost suffix, and writing a candidate into an editor by
 * accepting or by cycling in either direction.
 */
using RapidEE.Models;
using RapidEE.Services.ContentAssist;

namespace RapidEE.Tests;

public class CompletionTests
{
    [Fact]
    public void AnOpenPercentOffersVariablesOfBothTreesAndAcceptOrCycleWritesThem()
    {
        var trees = new Trees(
            [("PATH", "p", VariableType.String), ("PATHEXT", ".exe", VariableType.String), ("TEMP", "t", VariableType.String)],
            [("PAGER", "less", VariableType.String), ("path", "user", VariableType.String)]);
        var controller = new CompletionController(isExpandable: true, trees.Sys, trees.User);
        var editor = new TextEditor { Text = "x;%PA", CaretIndex = 5 };

        controller.Recompute(editor.Text, editor.CaretIndex);

        Assert.Equal(CompletionMode.Variable, controller.Mode);
        // Candidates are sorted, and the user's path is not listed a second time beside the
        // system's PATH.
        Assert.Equal(["PAGER", "PATH", "PATHEXT"], controller.Candidates);
        // The ghost is the rest of the first candidate plus the closing percent sign.
        Assert.Equal("GER%", controller.Ghost);

        Assert.True(controller.Accept(editor));
        // The caret lands after the closing percent sign: 9 is the full text length.
        Assert.Equal(("x;%PAGER%", 9), (editor.Text, editor.CaretIndex));

        Assert.True(controller.CycleNext(editor));
        Assert.Equal("x;%PATH%", editor.Text);
        // Cycling wraps. Back from PATH gives PAGER, and back again gives the last candidate,
        // PATHEXT, with the caret at 11.
        Assert.True(controller.CyclePrev(editor));
        Assert.True(controller.CyclePrev(editor));
        Assert.Equal(("x;%PATHEXT%", 11), (editor.Text, editor.CaretIndex));
    }
}
