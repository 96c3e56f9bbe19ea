/*
 * Checks the property rows InspectorViewModel builds for a selected variable and for a selected
 * value. English is set first because the labels are compared word for word.
 */
using RapidEE.Helpers;
using RapidEE.Models;
using RapidEE.Services;
using RapidEE.ViewModels;

namespace RapidEE.Tests;

public class InspectorTests
{
    [Fact]
    public void RowsDescribeTheSelectedVariableOrTheSelectedValue()
    {
        LocalizationHelper.SetLanguage("English");
        var exclusions = new ExclusionService();
        exclusions.SetBehavior("LIST", isSplit: false, isCheck: true);
        var trees = new Trees(
            [("NAME", "world", VariableType.String), ("LIST", "one;two", VariableType.String), ("BIG", new string('x', 8192), VariableType.String)],
            [("GREETING", "hello %NAME%", VariableType.ExpandString)],
            exclusions);
        var inspector = new InspectorViewModel();

        // LIST is marked not split, so the type row notes that, and the value row shows the whole
        // text with its length of 7.
        trees.Sys.SelectedVariable = trees.SysVar("LIST");
        inspector.Update(trees.Sys);
        Assert.Equal(
            [("Name", "LIST"), ("Type", "REG_SZ · don't split"), ("Value", "one;two"), ("Length", "7")],
            inspector.Rows.Select(r => (r.Property, r.Value)));

        // An 8192-character value ends the rows with an error row, since it is one over the 8191
        // limit.
        trees.Sys.SelectedVariable = trees.SysVar("BIG");
        inspector.Update(trees.Sys);
        var error = inspector.Rows.Last();
        Assert.True(error.IsError);
        Assert.Equal("The length 8192 exceeds the limit of 8191 characters", error.Value);

        var greeting = trees.UserVar("GREETING");
        trees.User.SelectedVariable = greeting;
        trees.User.SelectedValue = greeting.Values[0];
        // A selected value shows its variable's name. The expanded row resolves %NAME% from the
        // system tree, which is the user tree's ResolvingTree.
        inspector.Update(trees.User);
        Assert.Equal(
            [("Variable", "GREETING"), ("Type", "REG_EXPAND_SZ"), ("Value", "hello %NAME%"), ("Expanded value", "hello world")],
            inspector.Rows.Select(r => (r.Property, r.Value)));
    }
}
