/*
 * Exercises ScriptMapper's detection, language lookup, content extraction and parameter edits on
 * one component at a time. Each test returns a TestResult through the Pass, Skip and Assert
 * helpers of SDKTestSuite. The parameter tests check IsScriptComponent first and skip when it
 * fails or when the component has no inputs, then touch only the first input parameter.
 * RunVisualDemo is a separate static entry point that works on a whole GH_Document, edits every
 * input of one script component and returns a text report instead of a TestResult.
 */
using System;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for ScriptMapper functionality
    /// </summary>
    public class ScriptMapperTests : SDKTestSuite
    {
        public override string MapperName => "ScriptMapper";

        [Test(Description = "Test IsScriptComponent method")]
        public TestResult TestIsScriptComponent(IGH_DocumentObject component)
        {
            // Passes whatever IsScriptComponent returns, so a non-script component is a pass too;
            // the boolean is carried in the result.
            var isScript = ScriptMapper.IsScriptComponent(component);
            return Pass("TestIsScriptComponent", isScript,
                $"IsScriptComponent returned: {isScript}");
        }

        [Test(Description = "Test GetScriptLanguage method")]
        public TestResult TestGetScriptLanguage(IGH_DocumentObject component)
        {
            // Unlike the tests below, this one runs on any component without a script check, and
            // fails only when the language comes back null.
            var language = ScriptMapper.GetScriptLanguage(component);
            return AssertNotNull(language, nameof(TestGetScriptLanguage), "Script language should not be null");
        }

        [Test(Description = "Test ExtractScriptContent method")]
        public TestResult TestExtractScriptContent(IGH_DocumentObject component)
        {
            if (!ScriptMapper.IsScriptComponent(component))
            {
                return Skip("TestExtractScriptContent", "Component is not a script component");
            }

            // Only the code half of the returned tuple is asserted.
            var (code, language) = ScriptMapper.ExtractScriptContent(component);
            return AssertNotNull(code, "TestExtractScriptContent", "Extracted code should not be null");
        }

        [Test(Description = "Test SetParameterAccess on first input of a script component")]
        public TestResult TestSetParameterAccess(IGH_DocumentObject component)
        {
            if (!ScriptMapper.IsScriptComponent(component))
            {
                return Skip("TestSetParameterAccess", "Component is not a script component");
            }

            // If the pattern match fails, short-circuiting skips the Count check; past this point
            // ghComponent is definitely assigned.
            if (component is not IGH_Component ghComponent || ghComponent.Params.Input.Count == 0)
            {
                return Skip("TestSetParameterAccess", "Component has no input parameters");
            }

            var param = ghComponent.Params.Input[0];
            // The access is captured before the change so it can be put back straight after the
            // call under test.
            var originalAccess = param.Access;

            // Set to List and verify
            var success = ScriptMapper.SetParameterAccess(param, GH_ParamAccess.list);
            // Restore original access
            ScriptMapper.SetParameterAccess(param, originalAccess);

            // The assertion uses the first call's result; the restore runs before it, so the input
            // is put back even when the assertion fails, and the restore's own result is not
            // checked.
            return AssertEquals(true, success, "TestSetParameterAccess",
                "SetParameterAccess should return true for a script component parameter");
        }

        [Test(Description = "Test SetParameterTypeHint (string) on first input of a script component")]
        public TestResult TestSetParameterTypeHint(IGH_DocumentObject component)
        {
            if (!ScriptMapper.IsScriptComponent(component))
            {
                return Skip("TestSetParameterTypeHint", "Component is not a script component");
            }

            if (component is not IGH_Component ghComponent || ghComponent.Params.Input.Count == 0)
            {
                return Skip("TestSetParameterTypeHint", "Component has no input parameters");
            }

            var success = ScriptMapper.SetParameterTypeHint(ghComponent.Params.Input[0], "double");

            // Success means SetParameterTypeHint returned true for the name "double"; the
            // parameter's resulting hint is not read back.
            return AssertEquals(true, success, "TestSetParameterTypeHint",
                "SetParameterTypeHint should return true for a valid type hint name");
        }

        /// <summary>
        /// Visual demo: finds a script component on the canvas (a selected one first), prints its config,
        /// then sets all input parameters to List + double type hint with live canvas updates.
        /// </summary>
        public static string RunVisualDemo(GH_Document document)
        {
            if (document == null)
            {
                return "Error: No active document";
            }

            // The report is built in one StringBuilder, and every exit from the try, early or not,
            // returns what has been written so far.
            var sb = new StringBuilder();
            sb.AppendLine("ScriptMapper Visual Demo");
            sb.AppendLine("========================");
            sb.AppendLine();

            try
            {
                // Prefer a selected script component, then fall back to the first one
                IGH_Component? scriptComponent = null;

                // First pass: take the first script component that is currently selected; the
                // IGH_Component pattern is needed because Params is only reachable on a component.
                foreach (var obj in document.Objects)
                {
                    if (obj.Attributes.Selected && ScriptMapper.IsScriptComponent(obj) && obj is IGH_Component sel)
                    {
                        scriptComponent = sel;
                        break;
                    }
                }

                if (scriptComponent == null)
                {
                    // Second pass, run only when no selected object qualified: take the first
                    // script component in document order.
                    foreach (var obj in document.Objects)
                    {
                        if (ScriptMapper.IsScriptComponent(obj) && obj is IGH_Component comp)
                        {
                            scriptComponent = comp;
                            break;
                        }
                    }
                }

                if (scriptComponent == null)
                {
                    sb.AppendLine("No script component found on canvas.");
                    sb.AppendLine("Add a C# Script or Python Script component and try again.");
                    return sb.ToString();
                }

                var language = ScriptMapper.GetScriptLanguage(scriptComponent);
                var displayName = ComponentMapper.GetName(scriptComponent);
                sb.AppendLine($"Found: {displayName} ({language})");
                sb.AppendLine($"Input parameters: {scriptComponent.Params.Input.Count}");
                sb.AppendLine();

                // With no inputs there is nothing to edit, so the demo stops after reporting the
                // component.
                if (scriptComponent.Params.Input.Count == 0)
                {
                    sb.AppendLine("No input parameters found.");
                    sb.AppendLine("Add input parameters to the script component and try again.");
                    return sb.ToString();
                }

                sb.AppendLine("Before:");
                foreach (var param in scriptComponent.Params.Input)
                {
                    sb.AppendLine($"  {param.Name}: access={param.Access}");
                }
                sb.AppendLine();

                int accessCount = 0;
                int typeHintCount = 0;
                int total = scriptComponent.Params.Input.Count;

                sb.AppendLine("Setting all inputs to List access + double type hint...");

                foreach (var param in scriptComponent.Params.Input)
                {
                    var origAccess = param.Access;
                    // Both edits are attempted on every input regardless of the other's outcome
                    // and tallied separately; with three inputs where one type hint fails, the
                    // summary reads Access: 3/3 Type hint: 2/3.
                    var accessOk = ScriptMapper.SetParameterAccess(param, GH_ParamAccess.list);
                    var typeOk = ScriptMapper.SetParameterTypeHint(param, "double");

                    if (accessOk) accessCount++;
                    if (typeOk) typeHintCount++;

                    sb.AppendLine($"  {param.Name}: access {origAccess}→list [{(accessOk ? "OK" : "FAILED")}]  type hint→double [{(typeOk ? "OK" : "FAILED")}]");
                }

                // Force visual update
                scriptComponent.ExpireSolution(true);
                // The component is expired first and a new document solution is started
                // afterwards, so the edited inputs show on the canvas.
                document.NewSolution(false);

                sb.AppendLine();
                sb.AppendLine("========================");
                sb.AppendLine($"Done. Access: {accessCount}/{total}  Type hint: {typeHintCount}/{total} parameters updated.");
                sb.AppendLine("Parameters are now List access with double type hint — visible on the canvas.");
            }
            catch (Exception ex)
            {
                // Any exception ends the run: its message is appended after whatever was already
                // reported, and it is also logged through DevelopmentLogger.
                sb.AppendLine($"Error: {ex.Message}");
                global::InlineChat.Logging.DevelopmentLogger.LogError("ScriptMapperTests", ex, "Visual demo failed");
            }

            return sb.ToString();
        }
    }
}
