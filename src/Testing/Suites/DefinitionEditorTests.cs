/*
 * Runs the definition editor against a live Grasshopper document from three entry points, and each
 * returns a readable text report of what happened. RunVisualDemo gets a large request from
 * BuildDemoRequest, prints it as JSON, executes it and lists every operation result. It then uses
 * AssertScriptComponent to check the two script operations by finding their created GUIDs in the
 * same document. RunMinimalDemo runs a three-operation request built inline, and RunFromJson
 * passes caller-supplied JSON straight to the editor. Each method makes its own editor and catches
 * any exception into the report instead of throwing.
 */
using System;
using System.Drawing;
using System.Text;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using Grasshopper.Kernel;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for DefinitionEditor.
    /// Provides methods to test the definition editor functionality.
    /// </summary>
    public static class DefinitionEditorTests
    {
        /// <summary>
        /// Executes a comprehensive test showing all major operation types.
        /// This is the "money shot" demo that showcases the editor's capabilities.
        /// </summary>
        public static string RunVisualDemo(GH_Document document, PointF startPosition)
        {
            // A null document returns at once, before any editor is created, so callers always get
            // a string back and never an exception for a missing document.
            if (document == null)
                return "Error: No active document";

            // The report is built line by line in this buffer; the catch block also appends to it,
            // so partial output written before a failure is kept and returned.
            var log = new StringBuilder();
            // Each call gets a fresh editor, so nothing is shared between demo runs through this
            // object.
            var editor = new Tools.DefinitionEditor.DefinitionEditor();

            // Everything after the null check runs inside one try, so an exception in building,
            // serializing, executing or asserting ends the demo but still returns the text
            // gathered so far.
            try
            {
                log.AppendLine("DefinitionEditor Visual Demo");
                log.AppendLine("═══════════════════════════════════");
                log.AppendLine();
                log.AppendLine("This demo executes the same JSON operations that");
                log.AppendLine("the backend AI would send to modify a definition.");
                log.AppendLine();

                // Build the request programmatically (same structure as JSON)
                var request = BuildDemoRequest(startPosition);

                // Show the JSON that would be sent to backend
                var json = JsonConvert.SerializeObject(request, Formatting.Indented);
                // The JSON is serialized before Execute runs, so it shows the request exactly as
                // BuildDemoRequest produced it, not anything the editor may change while
                // executing.
                log.AppendLine("Request JSON (simulating backend):");
                log.AppendLine("───────────────────────────────────");
                log.AppendLine(json);
                log.AppendLine();

                // Execute the operations
                log.AppendLine("Executing operations...");
                log.AppendLine("───────────────────────────────────");

                // All operations go to the editor in one request against the given document; the
                // returned response carries the per-operation Results and the total, successful
                // and failed counts that the rest of the method reports.
                var response = editor.Execute(request, document);

                // Show results
                foreach (var result in response.Results)
                {
                    // Successful results print their Message and failed ones print ErrorCode and
                    // ErrorMessage instead, so each operation gets exactly one detail line under
                    // its header.
                    var status = result.Success ? "✓" : "✗";
                    var message = result.Success ? result.Message : $"{result.ErrorCode}: {result.ErrorMessage}";
                    // The header pairs the caller-chosen OperationId with the operation Type,
                    // which ties each line back to an entry in BuildDemoRequest.
                    log.AppendLine($"  {status} [{result.OperationId}] {result.Type}");
                    log.AppendLine($"      {message}");
                    // Only results that carry a created instance GUID get the extra line;
                    // operations such as connections, mappings or property changes normally leave
                    // it null and print nothing here.
                    if (result.CreatedInstanceGuid != null)
                    {
                        log.AppendLine($"      → Created: {result.CreatedInstanceGuid}");
                    }
                }

                log.AppendLine();
                log.AppendLine("═══════════════════════════════════");
                log.AppendLine("Demo Complete!");
                log.AppendLine();
                // These counts come from the response. They include the operations built on
                // purpose to hit error paths, such as the made-up property path and the invalid
                // radio value, so they are not only a pass rate.
                log.AppendLine($"Total Operations: {response.TotalOperations}");
                log.AppendLine($"  Successful: {response.SuccessfulOperations}");
                log.AppendLine($"  Failed: {response.FailedOperations}");
                log.AppendLine();
                // This list of operation types is fixed text and is not derived from the request,
                // so adding or removing operations in BuildDemoRequest does not change it.
                log.AppendLine("Operation Types Demonstrated:");
                log.AppendLine("  - addNumberSlider");
                log.AppendLine("  - addBooleanToggle");
                log.AppendLine("  - addPanel");
                log.AppendLine("  - addValueList");
                log.AppendLine("  - addComponent");
                log.AppendLine("  - addConnection (cross-operation refs)");
                log.AppendLine("  - createGroup");
                log.AppendLine("  - setDataMapping (flatten/graft/simplify/reverse)");
                log.AppendLine("  - addCSharpScript (named convenience op, GUID fallback chain)");
                log.AppendLine("  - addPython3Script (named convenience op, GUID fallback chain)");
                log.AppendLine("  - addScriptParameter (add input/output params to script)");
                log.AppendLine("  - removeScriptParameter (remove params from script)");
                log.AppendLine("  - setRightClickProperty (toggle / radio / idempotent / not-found / invalid-value)");
                log.AppendLine();

                // Script component assertions
                log.AppendLine("Script Component Assertions:");
                // The assertions must run after Execute, because they read the response results
                // and look the created objects up in the same document.
                log.AppendLine("───────────────────────────────────");
                // The operation ids passed here must match the OperationId values used in
                // BuildDemoRequest; if one is renamed on only one side, the check reports a
                // missing result rather than a language mismatch.
                AssertScriptComponent(response, "csharp_script", "C#", document, log);
                // "Python" is matched as a case-insensitive substring, so any reported language
                // name containing it passes the check.
                AssertScriptComponent(response, "python3_script", "Python", document, log);
                log.AppendLine();

                log.AppendLine("Response JSON:");
                log.AppendLine("───────────────────────────────────");
                // The full response is printed last, using the editor's own static serializer, so
                // the raw result fields appear even where the summary above left them out.
                log.AppendLine(Tools.DefinitionEditor.DefinitionEditor.ToJson(response));

                // Success is logged as a succeeded/total ratio; with 18 of 24 operations
                // succeeding, for example, the message reads "18/24 operations succeeded".
                DevelopmentLogger.LogInfo("DefinitionEditorTests", "RunVisualDemo",
                    $"Demo completed: {response.SuccessfulOperations}/{response.TotalOperations} operations succeeded");
            }
            catch (Exception ex)
            {
                // A blank line separates the error from whatever partial report was already
                // written.
                log.AppendLine();
                log.AppendLine($"Error during demo: {ex.Message}");
                log.AppendLine(ex.StackTrace);

                // The same message and stack trace go both into the returned text and to the
                // development log, so the failure is visible even when the caller discards the
                // string.
                DevelopmentLogger.LogError("DefinitionEditorTests", "RunVisualDemo", $"Demo failed: {ex.Message}\n{ex.StackTrace}");
            }

            // The report is returned on both the success path and the exception path.
            return log.ToString();
        }

        /// <summary>
        /// Validates that a script component was created with the correct language.
        /// </summary>
        private static void AssertScriptComponent(DefinitionEditResponse response, string operationId,
            string expectedLanguage, GH_Document document, StringBuilder log)
        {
            // Find the operation result
            OperationResult result = null;
            // A linear scan over all results; the editor's response is not indexed by OperationId,
            // so this is how a single operation's outcome is found.
            foreach (var r in response.Results)
            {
                // The first result with a matching id wins and the loop stops, so any later
                // duplicate ids in the response are ignored.
                if (r.OperationId == operationId) { result = r; break; }
            }

            // No matching result means the operation id never produced an entry in the response;
            // the check logs a failure line and stops, because there is nothing further to
            // inspect.
            if (result == null)
            {
                log.AppendLine($"  ✗ [{operationId}] Missing result in response");
                return;
            }

            // A result can report success yet carry no instance GUID; this counts as a failure
            // too, and then ErrorMessage may be empty in the printed line.
            if (!result.Success || string.IsNullOrEmpty(result.CreatedInstanceGuid))
            {
                log.AppendLine($"  ✗ [{operationId}] Creation failed: {result.ErrorMessage}");
                return;
            }

            // Find the created instance
            if (!Guid.TryParse(result.CreatedInstanceGuid, out var guid))
            {
                // The GUID arrives as a string in the response, so it must parse before the
                // document can be searched; a malformed value is printed verbatim to show what was
                // returned.
                log.AppendLine($"  ✗ [{operationId}] Invalid CreatedInstanceGuid: {result.CreatedInstanceGuid}");
                return;
            }

            // The lookup goes through the live document, which proves the object really exists on
            // the canvas and not just in the response.
            var obj = DocumentMapper.FindObject(document, guid);
            // A well-formed GUID that matches nothing in the document gets its own failure line,
            // separate from the creation and parse failures above.
            if (obj == null)
            {
                log.AppendLine($"  ✗ [{operationId}] Created InstanceGuid not found in document");
                return;
            }

            // Both facts are taken from the found object itself, so the check confirms what was
            // actually placed, whatever operation type produced it.
            var isScript = ScriptMapper.IsScriptComponent(obj);
            var lang = ScriptMapper.GetScriptLanguage(obj);
            // The check is a case-insensitive substring match: a language string such as "python3"
            // contains "Python" and passes, while a null or empty language always fails.
            var langMatch = !string.IsNullOrEmpty(lang) && lang.IndexOf(expectedLanguage, StringComparison.OrdinalIgnoreCase) >= 0;

            // A pass needs both conditions; a script component with the wrong language, or a
            // matching language on a non-script object, both print a cross.
            var status = isScript && langMatch ? "✓" : "✗";
            // The line always shows the raw flags and language so a failure can be diagnosed from
            // the report alone.
            log.AppendLine($"  {status} [{operationId}] '{obj.Name}' — IsScriptComponent={isScript}, Language='{lang}' (expected '{expectedLanguage}')");
        }

        /// <summary>
        /// Builds the demo request with all operation types.
        /// Same structure as the JSON the backend would send.
        /// </summary>
        private static DefinitionEditRequest BuildDemoRequest(PointF startPosition)
        {
            // All positions below are offsets from this point. With a start of (100, 200) the
            // sliders sit at (100, 200) and (100, 250), the toggle at (100, 300), the value list
            // at (100, 360), the cylinder at (350, 250), the panel at (550, 250), the C# script at
            // (350, 450) and the Python script at (350, 600).
            var x = startPosition.X;
            var y = startPosition.Y;

            // These options become part of the request and therefore also appear in the JSON
            // echoed in the report.
            return new DefinitionEditRequest
            {
                Options = new EditOptions
                {
                    AutoLayout = true,
                    HorizontalSpacing = 200f,
                    VerticalSpacing = 80f,
                    ScheduleSolutionAfter = true
                },
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    // 1. Row of input controls
                    new EditOperation
                    {
                        // Later operations refer to earlier ones by OperationId instead of by
                        // GUID. Each referenced id belongs to an operation listed before the one
                        // that uses it, and connections choose inputs by index (1, 2 and 3 on the
                        // cylinder, output 0 to the panel) or, for the C# script, by parameter
                        // name. The last two property operations use a made-up path and an invalid
                        // radio value.
                        Type = "addNumberSlider",
                        OperationId = "slider_height",
                        Position = new PositionInfo { X = x, Y = y },
                        Minimum = 0,
                        Maximum = 100,
                        Value = 50,
                        DecimalPlaces = 0,
                        Properties = new ComponentProperties { Nickname = "Height" }
                    },
                    new EditOperation
                    {
                        Type = "addNumberSlider",
                        OperationId = "slider_radius",
                        Position = new PositionInfo { X = x, Y = y + 50 },
                        Minimum = 0,
                        Maximum = 50,
                        Value = 25,
                        DecimalPlaces = 1,
                        Properties = new ComponentProperties { Nickname = "Radius" }
                    },
                    new EditOperation
                    {
                        Type = "addBooleanToggle",
                        OperationId = "toggle_cap",
                        Position = new PositionInfo { X = x, Y = y + 100 },
                        BoolValue = true,
                        Properties = new ComponentProperties { Nickname = "Cap" }
                    },
                    new EditOperation
                    {
                        Type = "addValueList",
                        OperationId = "valuelist_sizes",
                        Position = new PositionInfo { X = x, Y = y + 160 },
                        Items = new System.Collections.Generic.List<ValueListEntry>
                        {
                            new ValueListEntry { Name = "Small", Expression = "10" },
                            new ValueListEntry { Name = "Medium", Expression = "25" },
                            new ValueListEntry { Name = "Large", Expression = "50" },
                            new ValueListEntry { Name = "Extra Large", Expression = "100" }
                        },
                        Properties = new ComponentProperties { Nickname = "Size Presets" }
                    },
                    
                    // 2. Cylinder component
                    new EditOperation
                    {
                        Type = "addComponent",
                        OperationId = "cylinder",
                        ComponentName = "Cylinder",
                        Position = new PositionInfo { X = x + 250, Y = y + 50 }
                    },
                    
                    // 3. Output panel
                    new EditOperation
                    {
                        Type = "addPanel",
                        OperationId = "output_panel",
                        Position = new PositionInfo { X = x + 450, Y = y + 50 },
                        Content = "Output geometry will appear here",
                        Properties = new ComponentProperties { Nickname = "Cylinder Output" }
                    },
                    
                    // 4. Connections using operation_id references
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "conn_radius",
                        Source = new ConnectionEndpoint { OperationId = "slider_radius" },
                        Target = new ConnectionEndpoint { OperationId = "cylinder", ParameterIndex = 1 }
                    },
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "conn_height",
                        Source = new ConnectionEndpoint { OperationId = "slider_height" },
                        Target = new ConnectionEndpoint { OperationId = "cylinder", ParameterIndex = 2 }
                    },
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "conn_cap",
                        Source = new ConnectionEndpoint { OperationId = "toggle_cap" },
                        Target = new ConnectionEndpoint { OperationId = "cylinder", ParameterIndex = 3 }
                    },
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "conn_output",
                        Source = new ConnectionEndpoint { OperationId = "cylinder", ParameterIndex = 0 },
                        Target = new ConnectionEndpoint { OperationId = "output_panel" }
                    },
                    
                    // 5. Group
                    new EditOperation
                    {
                        Type = "createGroup",
                        OperationId = "input_group",
                        Name = "Input Parameters",
                        Description = "Sliders and toggles that control the cylinder geometry",
                        Color = new ColorInfo { R = 100, G = 149, B = 237, A = 150 },
                        Members = new System.Collections.Generic.List<MemberReference>
                        {
                            new MemberReference { OperationId = "slider_height" },
                            new MemberReference { OperationId = "slider_radius" },
                            new MemberReference { OperationId = "toggle_cap" },
                            new MemberReference { OperationId = "valuelist_sizes" }
                        }
                    },
                    
                    // 6. Data mapping (Flatten modifier on cylinder base output)
                    new EditOperation
                    {
                        Type = "setDataMapping",
                        OperationId = "flatten_base",
                        InstanceGuid = null, // Using operation_id reference instead
                        Source = new ConnectionEndpoint { OperationId = "cylinder" },
                        TargetParameterIndex = 0,
                        DataMapping = "flatten",
                        DataSimplify = true
                    },

                    // 7. C# convenience op (universal target resolution proof-of-life)
                    new EditOperation
                    {
                        Type = "addCSharpScript",
                        OperationId = "csharp_script",
                        Position = new PositionInfo { X = x + 250, Y = y + 250 },
                        Properties = new ComponentProperties { Nickname = "Demo C# Script" }
                    },

                    // 8. Python 3 convenience op
                    new EditOperation
                    {
                        Type = "addPython3Script",
                        OperationId = "python3_script",
                        Position = new PositionInfo { X = x + 250, Y = y + 400 },
                        Properties = new ComponentProperties { Nickname = "Demo Python 3 Script" }
                    },

                    // 9. Add script parameter to Python script (input, list access)
                    new EditOperation
                    {
                        Type = "addScriptParameter",
                        OperationId = "py_add_param_values",
                        Source = new ConnectionEndpoint { OperationId = "python3_script" },
                        ParameterSide = "input",
                        ParameterName = "values",
                        ParameterTypeHint = "float",
                        ParameterAccess = "list",
                    },

                    // 10. Add script parameter to Python script (output)
                    new EditOperation
                    {
                        Type = "addScriptParameter",
                        OperationId = "py_add_param_result",
                        Source = new ConnectionEndpoint { OperationId = "python3_script" },
                        ParameterSide = "output",
                        ParameterName = "result",
                        ParameterTypeHint = "float",
                    },

                    // 11. Add more input parameters to C# script (mixed access to exercise the rebuild path)
                    new EditOperation
                    {
                        Type = "addScriptParameter",
                        OperationId = "add_param_points",
                        Source = new ConnectionEndpoint { OperationId = "csharp_script" },
                        ParameterSide = "input",
                        ParameterName = "points",
                        ParameterTypeHint = "Point3d",
                        ParameterAccess = "list",
                    },
                    new EditOperation
                    {
                        Type = "addScriptParameter",
                        OperationId = "add_param_radius",
                        Source = new ConnectionEndpoint { OperationId = "csharp_script" },
                        ParameterSide = "input",
                        ParameterName = "radius",
                        ParameterTypeHint = "double",
                        ParameterAccess = "item",
                    },
                    new EditOperation
                    {
                        Type = "addScriptParameter",
                        OperationId = "add_param_temp",
                        Source = new ConnectionEndpoint { OperationId = "csharp_script" },
                        ParameterSide = "input",
                        ParameterName = "temp",
                        ParameterTypeHint = "string",
                    },

                    // 11. Add output parameter
                    new EditOperation
                    {
                        Type = "addScriptParameter",
                        OperationId = "add_param_circles",
                        Source = new ConnectionEndpoint { OperationId = "csharp_script" },
                        ParameterSide = "output",
                        ParameterName = "circles",
                        ParameterTypeHint = "Curve",
                    },

                    // 12. Remove a parameter we just added (exercise removeScriptParameter)
                    new EditOperation
                    {
                        Type = "removeScriptParameter",
                        OperationId = "remove_param_temp",
                        Source = new ConnectionEndpoint { OperationId = "csharp_script" },
                        ParameterSide = "input",
                        ParameterName = "temp",
                    },

                    // 13. Connect something TO the new parameter (by name, not index)
                    new EditOperation
                    {
                        Type = "addConnection",
                        OperationId = "conn_script_radius",
                        Source = new ConnectionEndpoint { OperationId = "slider_radius" },
                        Target = new ConnectionEndpoint { OperationId = "csharp_script", ParameterName = "radius" },
                    },

                    // 14. setRightClickProperty: toggle (Multiline on the output panel)
                    new EditOperation
                    {
                        Type = "setRightClickProperty",
                        OperationId = "rcp_panel_multiline",
                        Source = new ConnectionEndpoint { OperationId = "output_panel" },
                        PropertyPath = new System.Collections.Generic.List<string> { "Multiline" },
                        PropertyKind = "toggle",
                        PropertyValue = true,
                    },

                    // 15. setRightClickProperty: idempotent (set the same value again → success, current)
                    new EditOperation
                    {
                        Type = "setRightClickProperty",
                        OperationId = "rcp_panel_multiline_again",
                        Source = new ConnectionEndpoint { OperationId = "output_panel" },
                        PropertyPath = new System.Collections.Generic.List<string> { "Multiline" },
                        PropertyKind = "toggle",
                        PropertyValue = true,
                    },

                    // 16. setRightClickProperty: radio (Wire Display = "Faint")
                    new EditOperation
                    {
                        Type = "setRightClickProperty",
                        OperationId = "rcp_panel_wire_display",
                        Source = new ConnectionEndpoint { OperationId = "output_panel" },
                        PropertyPath = new System.Collections.Generic.List<string> { "Wire Display" },
                        PropertyKind = "radio",
                        PropertyValue = "Faint",
                    },

                    // 17. setRightClickProperty: error path (path doesn't exist)
                    new EditOperation
                    {
                        Type = "setRightClickProperty",
                        OperationId = "rcp_bad_path",
                        Source = new ConnectionEndpoint { OperationId = "output_panel" },
                        PropertyPath = new System.Collections.Generic.List<string> { "Made", "Up", "Path" },
                        PropertyKind = "toggle",
                        PropertyValue = true,
                    },

                    // 18. setRightClickProperty: error path (invalid radio value)
                    new EditOperation
                    {
                        Type = "setRightClickProperty",
                        OperationId = "rcp_bad_radio_value",
                        Source = new ConnectionEndpoint { OperationId = "output_panel" },
                        PropertyPath = new System.Collections.Generic.List<string> { "Wire Display" },
                        PropertyKind = "radio",
                        PropertyValue = "Sparkly",
                    },
                }
            };
        }

        /// <summary>
        /// Executes a minimal test with just a few operations.
        /// </summary>
        public static string RunMinimalDemo(GH_Document document, PointF startPosition)
        {
            // As in the visual demo, a missing document returns a plain error string without
            // creating an editor.
            if (document == null)
                return "Error: No active document";

            // This report is shorter than the visual demo's: it prints only counts and failures,
            // not the request or the response JSON.
            var log = new StringBuilder();
            var editor = new Tools.DefinitionEditor.DefinitionEditor();

            try
            {
                // Everything from the header through execution runs inside the try, so an
                // exception still returns the text gathered so far.
                log.AppendLine("DefinitionEditor Minimal Demo");
                log.AppendLine("═══════════════════════════════════");
                log.AppendLine();

                // No Options are set here, so whatever defaults the request type provides apply,
                // unlike the visual demo's explicit layout and spacing.
                var request = new DefinitionEditRequest
                {
                    Operations = new System.Collections.Generic.List<EditOperation>
                    {
                        new EditOperation
                        {
                            // The three operations form one chain: a slider, a panel 200 units to
                            // its right, and a connection that refers to both by OperationId with
                            // no parameter index on either side.
                            Type = "addNumberSlider",
                            OperationId = "demo_slider",
                            Position = new PositionInfo { X = startPosition.X, Y = startPosition.Y },
                            Minimum = 0,
                            Maximum = 10,
                            Value = 5,
                            Properties = new ComponentProperties { Nickname = "Demo Slider" }
                        },
                        new EditOperation
                        {
                            Type = "addPanel",
                            OperationId = "demo_panel",
                            Position = new PositionInfo { X = startPosition.X + 200, Y = startPosition.Y },
                            Content = "Connected output"
                        },
                        new EditOperation
                        {
                            Type = "addConnection",
                            OperationId = "demo_conn",
                            Source = new ConnectionEndpoint { OperationId = "demo_slider" },
                            Target = new ConnectionEndpoint { OperationId = "demo_panel" }
                        }
                    }
                };

                // Execute receives this request and the caller's document; the response counts
                // drive the whole summary below.
                var response = editor.Execute(request, document);

                // With all three operations succeeding, the lines read "Executed 3 operations", "3
                // succeeded" and "0 failed".
                log.AppendLine($"Executed {response.TotalOperations} operations:");
                log.AppendLine($"  ✓ {response.SuccessfulOperations} succeeded");
                log.AppendLine($"  ✗ {response.FailedOperations} failed");

                // The failure section is printed only when something failed, so a clean run ends
                // right after the counts.
                if (response.FailedOperations > 0)
                {
                    log.AppendLine();
                    log.AppendLine("Failures:");
                    // Only ErrorMessage is printed for failures, without the ErrorCode that the
                    // visual demo includes.
                    foreach (var result in response.Results)
                    {
                        if (!result.Success)
                        {
                            log.AppendLine($"  - {result.OperationId}: {result.ErrorMessage}");
                        }
                    }
                }

                // The success log holds just the succeeded/total ratio; the per-operation detail
                // stays in the returned text.
                DevelopmentLogger.LogInfo("DefinitionEditorTests", "RunMinimalDemo", 
                    $"Minimal demo completed: {response.SuccessfulOperations}/{response.TotalOperations}");
            }
            catch (Exception ex)
            {
                // Only the exception message is kept here; unlike the visual demo, no stack trace
                // goes into the report or the log.
                log.AppendLine($"Error: {ex.Message}");
                DevelopmentLogger.LogError("DefinitionEditorTests", "RunMinimalDemo", ex.Message);
            }

            return log.ToString();
        }

        /// <summary>
        /// Executes operations from a JSON string.
        /// This is how you would manually test backend JSON.
        /// </summary>
        public static string RunFromJson(GH_Document document, string jsonRequest)
        {
            // The document is checked before the JSON, so a null document is reported even when
            // the JSON is also empty or malformed.
            if (document == null)
                return "Error: No active document";

            // The caller's JSON is echoed verbatim before execution, so the report shows the exact
            // input even if parsing later fails.
            var log = new StringBuilder();
            var editor = new Tools.DefinitionEditor.DefinitionEditor();

            try
            {
                log.AppendLine("DefinitionEditor JSON Execution");
                log.AppendLine("═══════════════════════════════════");
                log.AppendLine();
                // Printing the input first means that on an exception the report still pairs the
                // error message with the JSON that caused it.
                log.AppendLine("Input JSON:");
                log.AppendLine(jsonRequest);
                log.AppendLine();

                // Parsing and execution both happen inside the editor's ExecuteFromJson; this
                // method does no validation of its own on the string.
                var response = editor.ExecuteFromJson(jsonRequest, document);

                // Only the three counts are summarized; per-operation detail is left to the
                // response JSON printed next.
                log.AppendLine("Results:");
                log.AppendLine($"  Total: {response.TotalOperations}");
                log.AppendLine($"  Succeeded: {response.SuccessfulOperations}");
                log.AppendLine($"  Failed: {response.FailedOperations}");
                log.AppendLine();
                // The editor's static serializer turns the response back into JSON, so this report
                // shows both sides of the exchange.
                log.AppendLine("Response JSON:");
                log.AppendLine(Tools.DefinitionEditor.DefinitionEditor.ToJson(response));
            }
            catch (Exception ex)
            {
                // An exception from parsing or executing ends up only in the returned text; unlike
                // the two demo methods, nothing is written to the development log here.
                log.AppendLine($"Error: {ex.Message}");
            }

            // The caller always gets the report string, whether execution succeeded, failed per
            // operation or threw.
            return log.ToString();
        }
    }
}
