/*
 * Builds one batch of definition edits per scenario against the ScriptComponents fixture and
 * returns it as a DefinitionEditRequest. Most scenarios look up an existing script component by
 * nickname through the FixtureContext and address it by its instance GUID string. The last two
 * ignore the fixture, create their targets inside the same batch, and refer to them through
 * Source.OperationId. Within each request, ops that depend on a component or parameter made
 * earlier in the batch are listed after it. Scenarios flagged ExpectFailure build requests that
 * are meant to be rejected, so their lookups deliberately name things that are not there or values
 * outside the accepted set.
 */
using System.Collections.Generic;
using GH_Plugin.InlineChat.Testing;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor;

/// <summary>
/// Scenarios that exercise the script-parameter ops
/// (<c>setScriptParameter</c>, <c>addScriptParameter</c>, <c>removeScriptParameter</c>)
/// against the C# and Python script parameters found in the ScriptComponents fixture.
///
/// Targets the "csharp" (parameters <c>x</c> and <c>y</c>) and "python"
/// (parameter <c>oldParam</c>) scripts; when running the whole
/// DefinitionEditor bundle they may be the instances already modified by
/// other suites, so the assertions below are lenient about
/// pre-existing state and focus on success / structural validity.
/// </summary>
public class ScriptParameterScenarios : DefinitionEditorScenarioSuite
{
    public override string SuiteName => "ScriptParameter";
    /// <summary>
    /// Fixture selects ScriptComponents, the definition whose components carry the 'csharp',
    /// 'python' and 'csharp_with_vals' nicknames looked up below.
    /// </summary>
    public override string Fixture => "ScriptComponents";

    [Scenario(Description = "Add a new input 'points' (Point3d, list) to the C# script")]
    public DefinitionEditRequest TestAddInputParameterToCSharpScript(FixtureContext ctx)
    {
        // The GUID is turned into a string because InstanceGuid on EditOperation takes a string.
        // The op adds a list-access Point3d input named 'points'. No ScriptParameterIndex is
        // given, so the add op chooses the position.
        var target = ctx.FindByNickname("csharp");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addScriptParameter",
                    OperationId = "add",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ParameterName = "points",
                    ParameterTypeHint = "Point3d",
                    ParameterAccess = "list"
                }
            }
        };
    }

    [Scenario(Description = "Add a new output 'r' to the Python script")]
    public DefinitionEditRequest TestAddOutputParameterToPythonScript(FixtureContext ctx)
    {
        // This has the same shape as the C# add, but ParameterSide is 'output' and the type hint
        // is 'float', so the add path runs on the Python script's output side instead of an input
        // list.
        var target = ctx.FindByNickname("python");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addScriptParameter",
                    OperationId = "add",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "output",
                    ParameterName = "r",
                    ParameterTypeHint = "float",
                    ParameterAccess = "item"
                }
            }
        };
    }

    [Scenario(Description = "Insert a new input parameter at index 0 (becomes the first input)")]
    public DefinitionEditRequest TestAddParameterAtSpecificIndex(FixtureContext ctx)
    {
        // ScriptParameterIndex 0 puts 'first' ahead of the existing inputs: with inputs x, y the
        // result is first, x, y. Every later index shifts by one, including the index 1 used by
        // the remove-by-index scenario when instances are shared.
        var target = ctx.FindByNickname("csharp");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addScriptParameter",
                    OperationId = "add",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ParameterName = "first",
                    ParameterTypeHint = "double",
                    ParameterAccess = "item",
                    ScriptParameterIndex = 0
                }
            }
        };
    }

    [Scenario(Description = "Remove the python script's pre-existing 'oldParam' input by name")]
    public DefinitionEditRequest TestRemoveScriptParameterByName(FixtureContext ctx)
    {
        // Removal is addressed by side and ParameterName only. No type hint, access or index is
        // needed to pick the parameter.
        var target = ctx.FindByNickname("python");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "removeScriptParameter",
                    OperationId = "rm",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ParameterName = "oldParam"
                }
            }
        };
    }

    [Scenario(Description = "Remove the C# script's second input parameter by index")]
    public DefinitionEditRequest TestRemoveScriptParameterByIndex(FixtureContext ctx)
    {
        // With no ParameterName, ScriptParameterIndex alone selects the input. Index 1 is the
        // second input, which is 'y' on an unmodified x, y script. It can be another parameter if
        // earlier scenarios inserted or removed inputs on the same instance.
        var target = ctx.FindByNickname("csharp");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "removeScriptParameter",
                    OperationId = "rm",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ScriptParameterIndex = 1
                }
            }
        };
    }

    [Scenario(Description = "Add a list-access input to the second C# script ('csharp_with_vals')")]
    public DefinitionEditRequest TestAddParameterListAccess(FixtureContext ctx)
    {
        // This looks up 'csharp_with_vals' rather than 'csharp', so the new 'more_vals' list input
        // lands on a separate script component from the other adds in this suite.
        var target = ctx.FindByNickname("csharp_with_vals");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "addScriptParameter",
                    OperationId = "add",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ParameterName = "more_vals",
                    ParameterTypeHint = "double",
                    ParameterAccess = "list"
                }
            }
        };
    }

    [Scenario(Description = "Add a param, remove it, add it again in one batch — tests state cleanup between ops")]
    public DefinitionEditRequest TestAddRemoveAddSequence(FixtureContext ctx)
    {
        var target = ctx.FindByNickname("csharp");
        // The GUID string is computed once and reused, so all three ops address the same
        // component.
        var guid = target.InstanceGuid.ToString();
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    // The first add uses item access and the re-add uses list access, so the
                    // re-created 'ephemeral' input can be told apart from the removed one by its
                    // access. The distinct ids add1 and add2 keep the two adds separate in the
                    // batch.
                    Type = "addScriptParameter",
                    OperationId = "add1",
                    InstanceGuid = guid,
                    ParameterSide = "input",
                    ParameterName = "ephemeral",
                    ParameterTypeHint = "double",
                    ParameterAccess = "item"
                },
                new EditOperation
                {
                    Type = "removeScriptParameter",
                    OperationId = "rm",
                    InstanceGuid = guid,
                    ParameterSide = "input",
                    ParameterName = "ephemeral"
                },
                new EditOperation
                {
                    Type = "addScriptParameter",
                    OperationId = "add2",
                    InstanceGuid = guid,
                    ParameterSide = "input",
                    ParameterName = "ephemeral",
                    ParameterTypeHint = "double",
                    ParameterAccess = "list"
                }
            }
        };
    }

    [Scenario(Description = "Change the type hint of the C# script's existing 'x' input to 'int', then rename its existing 'y' input to 'yy' via a rename-only setScriptParameter (parameterNewName).")]
    public DefinitionEditRequest TestSetScriptParameterTypeHint(FixtureContext ctx)
    {
        var target = ctx.FindByNickname("csharp");
        // Each setScriptParameter carries only the fields it changes. The first gives a type hint
        // with no access or new name. The second gives only ParameterNewName, so each op exercises
        // one kind of change on its own.
        var guid = target.InstanceGuid.ToString();
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "setScriptParameter",
                    OperationId = "set",
                    InstanceGuid = guid,
                    ParameterSide = "input",
                    ParameterName = "x",
                    ParameterTypeHint = "int"
                },
                new EditOperation
                {
                    Type = "setScriptParameter",
                    OperationId = "rename",
                    InstanceGuid = guid,
                    ParameterSide = "input",
                    ParameterName = "y",
                    ParameterNewName = "yy"
                }
            }
        };
    }

    [Scenario(Description = "Flip the C# script's existing 'y' input to list access")]
    public DefinitionEditRequest TestSetScriptParameterAccess(FixtureContext ctx)
    {
        // Only ParameterAccess is supplied, so the input's type hint is not part of this request.
        // If the rename scenario already ran on a shared instance, 'y' may have become 'yy'.
        var target = ctx.FindByNickname("csharp");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "setScriptParameter",
                    OperationId = "set",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ParameterName = "y",
                    ParameterAccess = "list"
                }
            }
        };
    }

    [Scenario(Description = "Change both type hint (→Point3d) and access (→tree) on the Python script's existing 'x' input in one op. Point3d is used because it is a valid type-hint name across script languages, unlike C#-only names such as 'double'.")]
    public DefinitionEditRequest TestSetScriptParameterHintAndAccess(FixtureContext ctx)
    {
        // Type hint and access are both set in one op, so a single setScriptParameter has to apply
        // two changes to the same input.
        var target = ctx.FindByNickname("python");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "setScriptParameter",
                    OperationId = "set",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ParameterName = "x",
                    ParameterTypeHint = "Point3d",
                    ParameterAccess = "tree"
                }
            }
        };
    }

    [Scenario(Description = "Set access on the C# script's first input (index 0) instead of by name")]
    public DefinitionEditRequest TestSetScriptParameterByIndex(FixtureContext ctx)
    {
        // The input is chosen by index 0 with no name, so whichever input is currently first gets
        // list access. That is 'x' on an unmodified script, or 'first' if the index-0 insert ran
        // earlier on the same instance.
        var target = ctx.FindByNickname("csharp");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "setScriptParameter",
                    OperationId = "set",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ScriptParameterIndex = 0,
                    ParameterAccess = "list"
                }
            }
        };
    }

    /// <summary>
    /// ExpectFailure marks rejection as the intended outcome for this request.
    /// </summary>
    [Scenario(Description = "setScriptParameter with an invalid access value fails with INVALID_OPERATION",
        ExpectFailure = true)]
    public DefinitionEditRequest TestSetScriptParameterInvalidAccess(FixtureContext ctx)
    {
        var target = ctx.FindByNickname("csharp");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    // 'blob' is not among the access values used elsewhere in these scenarios
                    // (item, list, tree).
                    Type = "setScriptParameter",
                    OperationId = "set",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ParameterName = "x",
                    ParameterAccess = "blob"
                }
            }
        };
    }

    [Scenario(Description = "setScriptParameter targeting a parameter that doesn't exist fails with PARAMETER_NOT_FOUND",
        ExpectFailure = true)]
    public DefinitionEditRequest TestSetScriptParameterNotFound(FixtureContext ctx)
    {
        // 'ghost' names no input on the script, so a by-name lookup has nothing to match.
        var target = ctx.FindByNickname("csharp");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "setScriptParameter",
                    OperationId = "set",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ParameterName = "ghost",
                    ParameterTypeHint = "int"
                }
            }
        };
    }

    [Scenario(Description = "removeScriptParameter for a parameter that doesn't exist fails cleanly",
        ExpectFailure = true)]
    public DefinitionEditRequest TestRemoveNonexistentParameter(FixtureContext ctx)
    {
        // This uses the same missing name as the set case, but through removeScriptParameter, so
        // the remove path's lookup failure is covered as well.
        var target = ctx.FindByNickname("csharp");
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    Type = "removeScriptParameter",
                    OperationId = "rm",
                    InstanceGuid = target.InstanceGuid.ToString(),
                    ParameterSide = "input",
                    ParameterName = "ghost"
                }
            }
        };
    }

    [Scenario(Description = "Regression: editComponent and setSliderValue resolve their target via " +
                            "source.operationId for a component created earlier in the SAME batch. " +
                            "These ops previously ignored 'source' and failed with MISSING_REQUIRED_FIELD; " +
                            "they now share the unified ResolveOpTarget path. Creates a script + slider, " +
                            "then renames the script and sets the slider value by referencing each via " +
                            "source.operationId — all 4 ops should succeed.")]
    public DefinitionEditRequest TestEditAndSetValueViaSourceOperationId(FixtureContext ctx)
    {
        // The range 0..10 holds both the initial value 3 and the new value 7, so neither step
        // depends on clamping.
        var sliderMin = 0m;
        var sliderMax = 10;
        var sliderVal = 3;
        var newSliderValue = 7;

        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation
                {
                    // No InstanceGuid appears anywhere in this request. The slider and script are
                    // created first, and the two later ops find them only through
                    // Source.OperationId 'sld' and 'cs', so the creation ops must come before the
                    // ops that reference them.
                    Type = "addNumberSlider",
                    OperationId = "sld",
                    Minimum = sliderMin,
                    Maximum = sliderMax,
                    Value = sliderVal
                },
                new EditOperation { Type = "addCSharpScript", OperationId = "cs" },
                new EditOperation
                {
                    Type = "editComponent",
                    OperationId = "rename",
                    Source = new ConnectionEndpoint { OperationId = "cs" },
                    Properties = new ComponentProperties { Nickname = "MyScript" }
                },
                new EditOperation
                {
                    Type = "setSliderValue",
                    OperationId = "setval",
                    Source = new ConnectionEndpoint { OperationId = "sld" },
                    SliderValue = newSliderValue
                }
            }
        };
    }

    [Scenario(Description = "Param-by-operationId shortcut: rename a freshly-added input by referencing the " +
                            "addScriptParameter op's id directly in source.operationId — no parameterSide / " +
                            "parameterName / scriptParameterIndex needed (mirrors how addConnection targets a " +
                            "same-batch param). Creates a C# script, adds a 'radius' input, then renames it " +
                            "to 'diameter' via source.operationId.")]
    public DefinitionEditRequest TestSetScriptParameterByParamOperationId(FixtureContext ctx)
    {
        // ctx is not used because the script and its parameter are both created in the batch. The
        // addScriptParameter op finds its script through Source.OperationId 'cs' instead of an
        // InstanceGuid. The rename points one level further down, at the parameter op 'radIn'.
        return new DefinitionEditRequest
        {
            Operations = new List<EditOperation>
            {
                new EditOperation { Type = "addCSharpScript", OperationId = "cs" },
                new EditOperation
                {
                    Type = "addScriptParameter",
                    OperationId = "radIn",
                    Source = new ConnectionEndpoint { OperationId = "cs" },
                    ParameterSide = "input",
                    ParameterName = "radius",
                    ParameterTypeHint = "double",
                    ParameterAccess = "item"
                },
                new EditOperation
                {
                    Type = "setScriptParameter",
                    OperationId = "rename",
                    Source = new ConnectionEndpoint { OperationId = "radIn" },
                    ParameterNewName = "diameter"
                }
            }
        };
    }
}
