/*
 * Checks the EditorMapper setters against separate read-side mappers (ComponentMapper,
 * ParameterMapper, CanvasMapper, GroupMapper). Each live test reads the current value, writes the
 * opposite or a fresh value through EditorMapper, and reads it back. It then restores the original
 * value before deciding between Fail and Pass, so a run leaves the object as it found it. Tests
 * for creation, removal, connections and group membership ignore their argument and return Skip.
 * The static RunVisualDemo builds and wires a small slider, toggle, Cylinder, panel, group and
 * value-list layout in a given document and returns a text log of each step that succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using GH_Plugin.InlineChat.SDK.Mappers;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Test suite for EditorMapper - editor operations and component/connection creation methods.
    /// </summary>
    public class EditorMapperTests : SDKTestSuite
    {
        /// <summary>
        /// Name under which this suite reports; it matches the --sdk argument quoted in the Skip
        /// messages of the creation tests.
        /// </summary>
        public override string MapperName => "EditorMapper";
        
        // ========== State Setters ==========
        
        [Test(Description = "Test SetLocked method")]
        public TestResult TestSetLocked(IGH_DocumentObject component)
        {
            // The state is read through ComponentMapper rather than trusted from the setter's
            // return value, so the test checks the real effect. Writing the negation guarantees a
            // visible change whatever the starting state: for example, unlocked goes to locked and
            // locked goes to unlocked.
            bool originalState = ComponentMapper.IsLocked(component);
            bool result = EditorMapper.SetLocked(component, !originalState);
            // A false return ends the test here, before any restore call, so the test makes no
            // attempt to undo a partial change.
            if (!result)
            {
                return Fail("TestSetLocked", "SetLocked should return true for valid component");
            }
            // Verify state changed
            bool newState = ComponentMapper.IsLocked(component);
            // Restore original state
            EditorMapper.SetLocked(component, originalState);
            // This comparison comes after the restore on purpose, so the original locked state is
            // put back whether the check passes or fails. For example, if originalState is false,
            // then newState must read true.
            if (newState != !originalState)
            {
                return Fail("TestSetLocked", $"Expected state to be {!originalState}, got {newState}");
            }
            // The setter's boolean return is passed on as the recorded result value.
            return Pass("TestSetLocked", result, $"Successfully toggled locked state from {originalState} to {newState}");
        }
        
        [Test(Description = "Test SetEnabled method")]
        public TestResult TestSetEnabled(IGH_DocumentObject component)
        {
            // Same read, toggle, re-read and restore pattern as the locked test, applied to the
            // enabled flag.
            bool originalState = ComponentMapper.IsEnabled(component);
            bool result = EditorMapper.SetEnabled(component, !originalState);
            if (!result)
            {
                // Ends the test without restoring, because the setter reported that it did not
                // apply.
                return Fail("TestSetEnabled", "SetEnabled should return true for valid component");
            }
            // Verify state changed
            bool newState = ComponentMapper.IsEnabled(component);
            // Restore original state
            EditorMapper.SetEnabled(component, originalState);
            // The enabled state is already back to its original value at this point, so a failure
            // here leaves no lasting change.
            if (newState != !originalState)
            {
                return Fail("TestSetEnabled", $"Expected state to be {!originalState}, got {newState}");
            }
            return Pass("TestSetEnabled", result, $"Successfully toggled enabled state from {originalState} to {newState}");
        }
        
        [Test(Description = "Test SetPreviewEnabled method")]
        public TestResult TestSetPreviewEnabled(IGH_DocumentObject component)
        {
            // Preview on/off only applies to objects that implement IGH_PreviewObject. Any other
            // object is reported as skipped rather than failed.
            if (!(component is IGH_PreviewObject))
            {
                return Skip("TestSetPreviewEnabled", "Component is not an IGH_PreviewObject");
            }
            // The original preview state is captured before the toggle so that it can be written
            // back afterwards.
            bool originalState = ComponentMapper.IsPreviewEnabled(component);
            bool result = EditorMapper.SetPreviewEnabled(component, !originalState);
            if (!result)
            {
                return Fail("TestSetPreviewEnabled", "SetPreviewEnabled should return true for preview objects");
            }
            // Verify state changed
            bool newState = ComponentMapper.IsPreviewEnabled(component);
            // Restore original state
            EditorMapper.SetPreviewEnabled(component, originalState);
            // A match requires the read-back value to be the exact negation: for example, true
            // before means false must be read back.
            if (newState != !originalState)
            {
                return Fail("TestSetPreviewEnabled", $"Expected state to be {!originalState}, got {newState}");
            }
            return Pass("TestSetPreviewEnabled", result, $"Successfully toggled preview state from {originalState} to {newState}");
        }
        
        [Test(Description = "Test SetHidden method")]
        public TestResult TestSetHidden(IGH_DocumentObject component)
        {
            // Same IGH_PreviewObject guard as the preview test, because the hidden flag belongs to
            // preview objects.
            if (!(component is IGH_PreviewObject))
            {
                return Skip("TestSetHidden", "Component is not an IGH_PreviewObject");
            }
            // Reads the hidden flag before inverting it so that it can be restored afterwards.
            bool originalState = ComponentMapper.IsHidden(component);
            bool result = EditorMapper.SetHidden(component, !originalState);
            if (!result)
            {
                return Fail("TestSetHidden", "SetHidden should return true for preview objects");
            }
            // Verify state changed
            bool newState = ComponentMapper.IsHidden(component);
            // Restore original state
            EditorMapper.SetHidden(component, originalState);
            // Compared only after the restore call, so the object's visibility is already back to
            // its original value.
            if (newState != !originalState)
            {
                return Fail("TestSetHidden", $"Expected state to be {!originalState}, got {newState}");
            }
            return Pass("TestSetHidden", result, $"Successfully toggled hidden state from {originalState} to {newState}");
        }
        
        [Test(Description = "Test SetNickName method")]
        public TestResult TestSetNickName(IGH_DocumentObject component)
        {
            // The original nickname is kept as-is, including an empty value, and written back
            // unchanged after the check.
            string originalNickName = ComponentMapper.GetNickName(component);
            // Adds the first 8 characters of a new Guid's text form, so the test name almost
            // surely differs from the current nickname. A match on read-back therefore cannot come
            // from the old value.
            string testNickName = "TestNickName_" + Guid.NewGuid().ToString().Substring(0, 8);
            bool result = EditorMapper.SetNickName(component, testNickName);
            if (!result)
            {
                return Fail("TestSetNickName", "SetNickName should return true");
            }
            // Verify nickname was set
            string newNickName = ComponentMapper.GetNickName(component);
            // Restore original nickname
            EditorMapper.SetNickName(component, originalNickName);
            // Ordinal string comparison, so the nickname must read back exactly, including case.
            if (newNickName != testNickName)
            {
                return Fail("TestSetNickName", $"Expected nickname to be '{testNickName}', got '{newNickName}'");
            }
            return Pass("TestSetNickName", result, $"Successfully set nickname to '{testNickName}'");
        }
        
        [Test(Description = "Test SetDataMapping method")]
        public TestResult TestSetDataMapping(IGH_DocumentObject component)
        {
            // Get a parameter to test with
            var param = component as IGH_Param;
            // The object under test is a parameter itself, or else the first input parameter of a
            // component. Objects that are neither, and components with no inputs, are skipped.
            if (param == null)
            {
                // Try to get first input parameter if component is a component
                if (component is IGH_Component comp && comp.Params.Input.Count > 0)
                {
                    param = comp.Params.Input[0];
                }
                else
                {
                    return Skip("TestSetDataMapping", "Component has no parameters to test");
                }
            }
            // Get original DataMapping (returns string, convert to GH_DataMapping)
            string originalMapping = ParameterMapper.GetDataMapping(param);
            // Only the string "flatten" maps to Flatten; every other string becomes Graft here. So
            // if the mapping is "flatten", the test writes Graft, and if it is "graft" or anything
            // else, it writes Flatten.
            GH_DataMapping originalMappingEnum = originalMapping == "flatten" ? GH_DataMapping.Flatten : GH_DataMapping.Graft;
            
            // Test setting to different value
            GH_DataMapping testMapping = originalMappingEnum == GH_DataMapping.Flatten ? GH_DataMapping.Graft : GH_DataMapping.Flatten;
            // Builds the lowercase string form that ParameterMapper is expected to report back
            // after the write.
            string testMappingString = testMapping == GH_DataMapping.Flatten ? "flatten" : "graft";
            
            // Writes the opposite mapping. For example, an original "graft" becomes Flatten and is
            // expected to read back as "flatten".
            bool result = EditorMapper.SetDataMapping(param, testMapping);
            if (!result)
            {
                return Fail("TestSetDataMapping", "SetDataMapping should return true");
            }
            // Verify mapping was set
            string newMappingString = ParameterMapper.GetDataMapping(param);
            // Restore original mapping
            GH_DataMapping restoreMapping = originalMapping == "flatten" ? GH_DataMapping.Flatten : 
                                            originalMapping == "graft" ? GH_DataMapping.Graft : GH_DataMapping.None;
            // The restore uses a three-way mapping, unlike the two-way one above. A parameter
            // whose original string was neither "flatten" nor "graft" is set to None rather than
            // left as Graft.
            EditorMapper.SetDataMapping(param, restoreMapping);
            // The string comparison happens after the restore, so the parameter already carries
            // its original mapping when the test fails.
            if (newMappingString != testMappingString)
            {
                return Fail("TestSetDataMapping", $"Expected '{testMappingString}', got '{newMappingString}'");
            }
            // The log line reports the original string and the read-back string exactly as
            // ParameterMapper returned them.
            return Pass("TestSetDataMapping", result, $"Successfully set DataMapping from '{originalMapping}' to '{newMappingString}'");
        }
        
        [Test(Description = "Test SetSimplify method")]
        public TestResult TestSetSimplify(IGH_DocumentObject component)
        {
            // Get a parameter to test with
            var param = component as IGH_Param;
            // Same parameter resolution as the data-mapping test: the object itself if it is a
            // parameter, otherwise the first component input, otherwise skip.
            if (param == null)
            {
                if (component is IGH_Component comp && comp.Params.Input.Count > 0)
                {
                    param = comp.Params.Input[0];
                }
                else
                {
                    return Skip("TestSetSimplify", "Component has no parameters to test");
                }
            }
            // Get original simplify state
            bool originalState = ParameterMapper.GetSimplify(param);
            // Test setting to opposite value
            bool result = EditorMapper.SetSimplify(param, !originalState);
            // A false return ends the test before the restore call.
            if (!result)
            {
                return Fail("TestSetSimplify", "SetSimplify should return true");
            }
            // Verify state changed
            bool newState = ParameterMapper.GetSimplify(param);
            // Restore original state
            EditorMapper.SetSimplify(param, originalState);
            // The Simplify flag has been restored by this point. For example, an original false
            // must have read back as true.
            if (newState != !originalState)
            {
                return Fail("TestSetSimplify", $"Expected {!originalState}, got {newState}");
            }
            return Pass("TestSetSimplify", result, $"Successfully toggled Simplify from {originalState} to {newState}");
        }
        
        [Test(Description = "Test SetReverse method")]
        public TestResult TestSetReverse(IGH_DocumentObject component)
        {
            // Get a parameter to test with
            var param = component as IGH_Param;
            // Resolves the parameter the same way: the object itself, or the first input of a
            // component, or else a skip.
            if (param == null)
            {
                if (component is IGH_Component comp && comp.Params.Input.Count > 0)
                {
                    param = comp.Params.Input[0];
                }
                else
                {
                    return Skip("TestSetReverse", "Component has no parameters to test");
                }
            }
            // Get original reverse state
            bool originalState = ParameterMapper.GetReverse(param);
            // Test setting to opposite value
            bool result = EditorMapper.SetReverse(param, !originalState);
            // Stops at the first failed write, without restoring.
            if (!result)
            {
                return Fail("TestSetReverse", "SetReverse should return true");
            }
            // Verify state changed
            bool newState = ParameterMapper.GetReverse(param);
            // Restore original state
            EditorMapper.SetReverse(param, originalState);
            // Requires the exact negation of the original Reverse flag, checked after the original
            // has been written back.
            if (newState != !originalState)
            {
                return Fail("TestSetReverse", $"Expected {!originalState}, got {newState}");
            }
            return Pass("TestSetReverse", result, $"Successfully toggled Reverse from {originalState} to {newState}");
        }
        
        [Test(Description = "Test SetComponentPosition method")]
        public TestResult TestSetComponentPosition(IGH_DocumentObject component)
        {
            // The position is read through CanvasMapper, independently of the setter being tested.
            PointF originalPosition = CanvasMapper.GetComponentPosition(component);
            // Shifts the object 50 units right and 50 down, so the target always differs from the
            // current position.
            PointF testPosition = new PointF(originalPosition.X + 50, originalPosition.Y + 50);
            // The move is made relative to the read position. For example, an object at (100, 200)
            // is sent to (150, 250).
            bool result = EditorMapper.SetComponentPosition(component, testPosition);
            if (!result)
            {
                return Fail("TestSetComponentPosition", "SetComponentPosition should return true");
            }
            // Verify position was set
            PointF newPosition = CanvasMapper.GetComponentPosition(component);
            // Restore original position
            EditorMapper.SetComponentPosition(component, originalPosition);
            // Each axis may differ by less than 0.01, so float rounding of the stored position
            // does not fail the test. For example, 150.004 against 150 passes.
            if (!(Math.Abs(newPosition.X - testPosition.X) < 0.01f && Math.Abs(newPosition.Y - testPosition.Y) < 0.01f))
            {
                return Fail("TestSetComponentPosition", $"Expected position ({testPosition.X}, {testPosition.Y}), got ({newPosition.X}, {newPosition.Y})");
            }
            // The original position is already restored by this point, so only the log line
            // reflects the test offset.
            return Pass("TestSetComponentPosition", result, $"Successfully set position to ({testPosition.X}, {testPosition.Y})");
        }
        
        // ========== Group Property Setters ==========
        
        [Test(Description = "Test SetGroupName method")]
        public TestResult TestSetGroupName(IGH_DocumentObject component)
        {
            // Check if component is a group
            if (!(component is GH_Group group))
            {
                // All three group-property tests skip any object that is not a GH_Group.
                return Skip("TestSetGroupName", "Component is not a GH_Group");
            }
            // Get original name
            string originalName = GroupMapper.GetGroupName(group);
            // Set new name
            string testName = "TestGroup_" + Guid.NewGuid().ToString().Substring(0, 8);
            // The random 8-character Guid suffix makes the test name differ from any existing
            // group name.
            bool result = EditorMapper.SetGroupName(group, testName);
            if (!result)
            {
                return Fail("TestSetGroupName", "SetGroupName should return true");
            }
            // Verify name was set
            string newName = GroupMapper.GetGroupName(group);
            // Restore original name
            EditorMapper.SetGroupName(group, originalName);
            // The original name was written back first, so the group is unchanged whatever the
            // outcome.
            if (newName != testName)
            {
                return Fail("TestSetGroupName", $"Expected name to be '{testName}', got '{newName}'");
            }
            return Pass("TestSetGroupName", result, $"Successfully set group name to '{testName}'");
        }
        
        [Test(Description = "Test SetGroupDescription method")]
        public TestResult TestSetGroupDescription(IGH_DocumentObject component)
        {
            // Check if component is a group
            if (!(component is GH_Group group))
            {
                return Skip("TestSetGroupDescription", "Component is not a GH_Group");
            }
            // Get original description
            string originalDescription = GroupMapper.GetGroupDescription(group);
            // Set new description
            string testDescription = "Test Description " + Guid.NewGuid().ToString().Substring(0, 8);
            // The description gets the same random suffix, so a match cannot come from a leftover
            // value.
            bool result = EditorMapper.SetGroupDescription(group, testDescription);
            if (!result)
            {
                return Fail("TestSetGroupDescription", "SetGroupDescription should return true");
            }
            // Verify description was set
            string newDescription = GroupMapper.GetGroupDescription(group);
            // Restore original description
            EditorMapper.SetGroupDescription(group, originalDescription);
            // Exact ordinal comparison of the whole description string.
            if (newDescription != testDescription)
            {
                return Fail("TestSetGroupDescription", $"Expected description to be '{testDescription}', got '{newDescription}'");
            }
            return Pass("TestSetGroupDescription", result, $"Successfully set group description");
        }
        
        [Test(Description = "Test SetGroupColor method")]
        public TestResult TestSetGroupColor(IGH_DocumentObject component)
        {
            // Check if component is a group
            if (!(component is GH_Group group))
            {
                return Skip("TestSetGroupColor", "Component is not a GH_Group");
            }
            // Get original color
            Color originalColor = GroupMapper.GetGroupColor(group);
            // Set new color (with alpha since it's a group fill color)
            Color testColor = Color.FromArgb(255, 128, 64, 192);
            // Writes a fully opaque purple (alpha 255, R 128, G 64, B 192) so that it can be read
            // back and compared.
            bool result = EditorMapper.SetGroupColor(group, testColor);
            if (!result)
            {
                return Fail("TestSetGroupColor", "SetGroupColor should return true");
            }
            // Verify color was set
            Color newColor = GroupMapper.GetGroupColor(group);
            // Restore original color
            EditorMapper.SetGroupColor(group, originalColor);
            // Compares the packed ARGB integers rather than the Color values, because Color
            // equality also considers whether the color is named. A named color and an ARGB color
            // with the same components would otherwise compare unequal.
            if (newColor.ToArgb() != testColor.ToArgb())
            {
                return Fail("TestSetGroupColor", $"Expected color to be {testColor}, got {newColor}");
            }
            return Pass("TestSetGroupColor", result, $"Successfully set group color to {testColor}");
        }
        
        // ========== Creation Methods (Skipped - require document context) ==========
        
        [Test(Description = "Test AddComponentByGuid method", Category = "Creation")]
        public TestResult TestAddComponentByGuid(IGH_DocumentObject component)
        {
            // This test requires a document
            return Skip("TestAddComponentByGuid", "Creation test - requires document context, run via /unittest --sdk EditorMapper --generate");
        }
        
        /// <summary>
        /// This test, the creation tests around it and every test in the removal, connection and
        /// group-membership sections below ignore their argument and always return Skip. None of
        /// them call EditorMapper.
        /// </summary>
        [Test(Description = "Test AddComponentByName method", Category = "Creation")]
        public TestResult TestAddComponentByName(IGH_DocumentObject component)
        {
            // This test requires a document
            return Skip("TestAddComponentByName", "Creation test - requires document context, run via /unittest --sdk EditorMapper --generate");
        }
        
        /// <summary>
        /// The Category value groups these Skip-only tests by kind; only the creation group points
        /// to the --generate command line.
        /// </summary>
        [Test(Description = "Test CreateNumberSlider method", Category = "Creation")]
        public TestResult TestCreateNumberSlider(IGH_DocumentObject component)
        {
            // This test requires a document and position
            return Skip("TestCreateNumberSlider", "Creation test - requires document context, run via /unittest --sdk EditorMapper --generate");
        }
        
        [Test(Description = "Test CreateBooleanToggle method", Category = "Creation")]
        public TestResult TestCreateBooleanToggle(IGH_DocumentObject component)
        {
            // This test requires a document and position
            return Skip("TestCreateBooleanToggle", "Creation test - requires document context, run via /unittest --sdk EditorMapper --generate");
        }
        
        [Test(Description = "Test CreatePanel method", Category = "Creation")]
        public TestResult TestCreatePanel(IGH_DocumentObject component)
        {
            // This test requires a document and position
            return Skip("TestCreatePanel", "Creation test - requires document context, run via /unittest --sdk EditorMapper --generate");
        }
        
        [Test(Description = "Test CreateValueList method", Category = "Creation")]
        public TestResult TestCreateValueList(IGH_DocumentObject component)
        {
            // This test requires a document and position
            return Skip("TestCreateValueList", "Creation test - requires document context, run via /unittest --sdk EditorMapper --generate");
        }
        
        /// <summary>
        /// Grouping would need several objects in a document, which a single passed-in object does
        /// not supply.
        /// </summary>
        [Test(Description = "Test CreateGroup method", Category = "Creation")]
        public TestResult TestCreateGroup(IGH_DocumentObject component)
        {
            // This test requires a document and objects to group
            return Skip("TestCreateGroup", "Creation test - requires document context, run via /unittest --sdk EditorMapper --generate");
        }
        
        [Test(Description = "Test CreateEmptyGroup method", Category = "Creation")]
        public TestResult TestCreateEmptyGroup(IGH_DocumentObject component)
        {
            // This test requires a document
            return Skip("TestCreateEmptyGroup", "Creation test - requires document context, run via /unittest --sdk EditorMapper --generate");
        }
        
        // ========== Removal Methods (Skipped - require document context) ==========
        
        [Test(Description = "Test RemoveComponent method", Category = "Removal")]
        public TestResult TestRemoveComponent(IGH_DocumentObject component)
        {
            // This test would delete the selected component
            return Skip("TestRemoveComponent", "Removal test - would delete the selected component, run with caution");
        }
        
        /// <summary>
        /// The removal tests are skipped because running them would delete the object passed in, or
        /// other objects in the document.
        /// </summary>
        [Test(Description = "Test RemoveComponentByGuid method", Category = "Removal")]
        public TestResult TestRemoveComponentByGuid(IGH_DocumentObject component)
        {
            // This test would delete components
            return Skip("TestRemoveComponentByGuid", "Removal test - would delete components, run with caution");
        }
        
        /// <summary>
        /// Skipped for the same reason as the other removal tests: it would delete the group.
        /// </summary>
        [Test(Description = "Test DeleteGroup method", Category = "Removal")]
        public TestResult TestDeleteGroup(IGH_DocumentObject component)
        {
            // This test would delete a group
            return Skip("TestDeleteGroup", "Removal test - would delete the group, run with caution");
        }
        
        [Test(Description = "Test DeleteGroupWithMembers method", Category = "Removal")]
        public TestResult TestDeleteGroupWithMembers(IGH_DocumentObject component)
        {
            // This test would delete a group and its members
            return Skip("TestDeleteGroupWithMembers", "Removal test - would delete group and members, run with caution");
        }
        
        // ========== Connection Methods (Skipped - require multiple components) ==========
        
        [Test(Description = "Test CreateConnection method", Category = "Connection")]
        public TestResult TestCreateConnection(IGH_DocumentObject component)
        {
            // This test requires two components to connect
            return Skip("TestCreateConnection", "Connection test - requires two components to connect");
        }
        
        /// <summary>
        /// The connection tests need two objects or existing wires, and each test receives only one
        /// object.
        /// </summary>
        [Test(Description = "Test CreateConnectionByName method", Category = "Connection")]
        public TestResult TestCreateConnectionByName(IGH_DocumentObject component)
        {
            // This test requires two components to connect
            return Skip("TestCreateConnectionByName", "Connection test - requires two components to connect");
        }
        
        [Test(Description = "Test RemoveConnection method", Category = "Connection")]
        public TestResult TestRemoveConnection(IGH_DocumentObject component)
        {
            // This test would remove connections between components
            return Skip("TestRemoveConnection", "Connection test - requires existing connections to remove");
        }
        
        /// <summary>
        /// Skipped because it would strip every wire from the passed-in object.
        /// </summary>
        [Test(Description = "Test RemoveAllConnections method", Category = "Connection")]
        public TestResult TestRemoveAllConnections(IGH_DocumentObject component)
        {
            // This test would remove all connections from a component
            return Skip("TestRemoveAllConnections", "Connection test - would remove all connections from component");
        }
        
        [Test(Description = "Test RemoveAllSources method", Category = "Connection")]
        public TestResult TestRemoveAllSources(IGH_DocumentObject component)
        {
            // This test would remove all source connections
            return Skip("TestRemoveAllSources", "Connection test - would remove all source connections");
        }
        
        [Test(Description = "Test RemoveAllRecipients method", Category = "Connection")]
        public TestResult TestRemoveAllRecipients(IGH_DocumentObject component)
        {
            // This test would remove all recipient connections
            return Skip("TestRemoveAllRecipients", "Connection test - would remove all recipient connections");
        }
        
        // ========== Group Membership Methods (Skipped - require objects) ==========
        
        [Test(Description = "Test AddToGroup method", Category = "GroupMember")]
        public TestResult TestAddToGroup(IGH_DocumentObject component)
        {
            // This test requires a group and a component
            return Skip("TestAddToGroup", "Group member test - requires group and component to add");
        }
        
        /// <summary>
        /// The group-membership tests need both a group and a member, which one argument cannot
        /// provide.
        /// </summary>
        [Test(Description = "Test RemoveFromGroup method", Category = "GroupMember")]
        public TestResult TestRemoveFromGroup(IGH_DocumentObject component)
        {
            // This test requires a component in a group
            return Skip("TestRemoveFromGroup", "Group member test - requires component in group to remove");
        }
        
        // ========== Visual Demo ==========
        
        /// <summary>
        /// Run visual demo of EditorMapper methods by creating a sample sub-assembly.
        /// This demonstrates the methods working correctly.
        /// </summary>
        public static string RunVisualDemo(GH_Document document, PointF startPosition)
        {
            // A missing document returns an error string instead of throwing, so callers always
            // get text back.
            if (document == null)
            {
                return "Error: No active document";
            }
            // The StringBuilder collects the text report that is returned. createdObjects records
            // each successful creation and is used only for the final count.
            var result = new System.Text.StringBuilder();
            var createdObjects = new List<IGH_DocumentObject>();
            try
            {
                result.AppendLine("EditorMapper Visual Demo");
                result.AppendLine("========================");
                result.AppendLine();
                // Step 1: Create some sliders
                result.AppendLine("Step 1: Creating input components...");
                // Every position is an offset from startPosition. The inputs sit in a column at x
                // (y, y+50, y+100, and later the value list at y+160), the Cylinder is at x+250
                // and the panel is at x+450.
                float x = startPosition.X;
                float y = startPosition.Y;
                // The log below describes this slider as 0-100, built from the arguments 0, 100
                // and 50. A null result leaves it out of the log, out of the count and out of
                // every later step.
                var slider1 = EditorMapper.CreateNumberSlider(document, new PointF(x, y), 0, 100, 50);
                if (slider1 != null)
                {
                    EditorMapper.SetNickName(slider1, "Height");
                    createdObjects.Add(slider1);
                    result.AppendLine("  - Created Number Slider 'Height' (0-100)");
                }
                // The second slider is built from the arguments 0, 50 and 25 and is logged as
                // 0-50.
                var slider2 = EditorMapper.CreateNumberSlider(document, new PointF(x, y + 50), 0, 50, 25);
                if (slider2 != null)
                {
                    EditorMapper.SetNickName(slider2, "Radius");
                    createdObjects.Add(slider2);
                    result.AppendLine("  - Created Number Slider 'Radius' (0-50)");
                }
                // Each creation result is checked for null before it is renamed or recorded, so
                // one failed creation does not stop the rest of the demo.
                var toggle = EditorMapper.CreateBooleanToggle(document, new PointF(x, y + 100), true);
                if (toggle != null)
                {
                    EditorMapper.SetNickName(toggle, "Cap");
                    createdObjects.Add(toggle);
                    result.AppendLine("  - Created Boolean Toggle 'Cap'");
                }
                result.AppendLine();
                // Step 2: Create a cylinder component
                result.AppendLine("Step 2: Creating processing component...");
                // The component is looked up by the name "Cylinder". Step 4 wires it only if the
                // result is an IGH_Component.
                var cylinder = EditorMapper.AddComponentByName(document, "Cylinder", new PointF(x + 250, y + 50));
                if (cylinder != null)
                {
                    createdObjects.Add(cylinder);
                    result.AppendLine("  - Created Cylinder component");
                }
                result.AppendLine();
                // Step 3: Create an output panel
                result.AppendLine("Step 3: Creating output component...");
                // The panel receives the text "Output Panel" and later takes the Cylinder's first
                // output.
                var panel = EditorMapper.CreatePanel(document, new PointF(x + 450, y + 50), "Output Panel");
                if (panel != null)
                {
                    createdObjects.Add(panel);
                    result.AppendLine("  - Created Panel for output");
                }
                result.AppendLine();
                // Step 4: Connect components
                result.AppendLine("Step 4: Creating connections...");
                // By the log text, input 1 is R, input 2 is L and input 3 is C; input 0 is left
                // unconnected. The short-circuit && checks null and the input count before
                // CreateConnection runs, so a missing input skips that wire instead of throwing.
                if (cylinder is IGH_Component gh_cylinder)
                {
                    // Connect sliders to cylinder inputs
                    if (slider2 != null && gh_cylinder.Params.Input.Count > 1 && EditorMapper.CreateConnection(slider2, gh_cylinder.Params.Input[1]))
                    {
                        result.AppendLine("  - Connected 'Radius' slider to Cylinder.R");
                    }
                    // A log line is added only when CreateConnection returns true, so a failed
                    // connection leaves no line.
                    if (slider1 != null && gh_cylinder.Params.Input.Count > 2 && EditorMapper.CreateConnection(slider1, gh_cylinder.Params.Input[2]))
                    {
                        result.AppendLine("  - Connected 'Height' slider to Cylinder.L");
                    }
                    // The toggle goes to input index 3, the fourth input, and is wired only if the
                    // component has at least four inputs.
                    if (toggle != null && gh_cylinder.Params.Input.Count > 3 && EditorMapper.CreateConnection(toggle, gh_cylinder.Params.Input[3]))
                    {
                        result.AppendLine("  - Connected 'Cap' toggle to Cylinder.C");
                    }
                    // Connect cylinder output to panel
                    if (panel != null && gh_cylinder.Params.Output.Count > 0 && EditorMapper.CreateConnection(gh_cylinder.Params.Output[0], panel))
                    {
                        // Reached only when output 0 exists and its connection into the panel
                        // succeeded.
                        result.AppendLine("  - Connected Cylinder.B to Panel");
                    }
                }
                result.AppendLine();
                // Step 5: Group the inputs
                result.AppendLine("Step 5: Creating group...");
                // The group holds only the inputs that were created. The value list is made later,
                // in step 7, and so is not a member.
                var inputObjects = new List<IGH_DocumentObject>();
                if (slider1 != null) inputObjects.Add(slider1);
                if (slider2 != null) inputObjects.Add(slider2);
                if (toggle != null) inputObjects.Add(toggle);
                // CreateGroup is called even when all three inputs failed and the list is empty.
                var group = EditorMapper.CreateGroup(document, inputObjects, "Input Parameters");
                if (group != null)
                {
                    // Alpha 150 makes the fill partly transparent, unlike the opaque color used in
                    // the group test above.
                    EditorMapper.SetGroupColor(group, Color.FromArgb(150, 100, 149, 237)); // Blue
                    EditorMapper.SetGroupDescription(group, "Input sliders and toggles for the cylinder");
                    createdObjects.Add(group);
                    result.AppendLine("  - Created group 'Input Parameters' with blue color");
                }
                result.AppendLine();
                // Step 6: Demonstrate state changes
                result.AppendLine("Step 6: Modifying component states...");
                // The state changes are applied after grouping and wiring, and the report does not
                // check them.
                if (slider1 != null)
                {
                    // Locks the Height slider, the one wired to the Cylinder's L input.
                    EditorMapper.SetLocked(slider1, true);
                    result.AppendLine("  - Locked 'Height' slider");
                }
                if (slider2 != null)
                {
                    // Turns preview off on the Radius slider.
                    EditorMapper.SetPreviewEnabled(slider2, false);
                    result.AppendLine("  - Disabled preview on 'Radius' slider");
                }
                result.AppendLine();
                // Step 7: Create a value list
                result.AppendLine("Step 7: Creating value list...");
                // The keys are the displayed option names and the values are the strings paired
                // with them. The log line below claims 4 options, which matches these four
                // entries.
                var values = new Dictionary<string, string>
                {
                    { "Small", "10" },
                    { "Medium", "25" },
                    { "Large", "50" },
                    { "Extra Large", "100" }
                };
                // Placed at y+160, below the toggle, in the input column.
                var valueList = EditorMapper.CreateValueList(document, new PointF(x, y + 160), values);
                if (valueList != null)
                {
                    EditorMapper.SetNickName(valueList, "Size Presets");
                    createdObjects.Add(valueList);
                    result.AppendLine("  - Created Value List 'Size Presets' with 4 options");
                }
                result.AppendLine();
                result.AppendLine("========================");
                result.AppendLine("Demo Complete!");
                // Only successful creations are counted: with every step succeeding, that is 7
                // (two sliders, the toggle, the Cylinder, the panel, the group and the value
                // list). Wires and state changes are not counted.
                result.AppendLine($"Created {createdObjects.Count} objects on canvas");
                result.AppendLine();
                // This list is fixed text and is printed whatever the earlier steps achieved.
                result.AppendLine("Demonstrated:");
                result.AppendLine("  - CreateNumberSlider");
                result.AppendLine("  - CreateBooleanToggle");
                result.AppendLine("  - CreatePanel");
                result.AppendLine("  - CreateValueList");
                result.AppendLine("  - AddComponentByName");
                result.AppendLine("  - CreateConnection");
                result.AppendLine("  - CreateGroup");
                result.AppendLine("  - SetGroupColor");
                result.AppendLine("  - SetGroupDescription");
                result.AppendLine("  - SetNickName");
                result.AppendLine("  - SetLocked");
                // After this list, NewSolution(false) asks the document to recompute without
                // forcing every object to expire, so the new wires produce output.
                result.AppendLine("  - SetPreviewEnabled");
                // Force solution update
                document.NewSolution(false);
            }
            catch (Exception ex)
            {
                // The partial report is kept and the error is appended. Objects created before the
                // exception stay in the document.
                result.AppendLine();
                result.AppendLine($"Error during demo: {ex.Message}");
                // The failure also goes to the development log, together with the exception
                // object.
                DevelopmentLogger.LogError("EditorMapperTests", ex, "Visual demo failed");
            }
            // The report is returned on both the success path and the exception path.
            return result.ToString();
        }
    }
}
