/*
 * Runs RightClickMenuApplier.Apply against the canvas object handed to each test, passing a menu
 * path, an action kind ("toggle" or "radio"), a target value and an out reason, then checks the
 * returned flag and the reason text. Each test skips when the object is null or is not the kind it
 * needs, either a GH_Panel or a GH_NumberSlider. Some tests change the selected object: the
 * Multiline tests flip or force the panel setting. The failure-counter test depends on summary
 * state kept between Apply calls, so it drains that state first, forces one failure, and then
 * expects one non-empty snapshot followed by an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Tests for RightClickMenuApplier - executes right-click menu actions
    /// programmatically with path matching and idempotency checks.
    /// </summary>
    public class RightClickMenuApplierTests : SDKTestSuite
    {
        /// <summary>
        /// Overrides the name exposed through the SDKTestSuite base for this suite.
        /// </summary>
        public override string MapperName => "RightClickMenuApplier";

        [Test(Description = "PATH_NOT_FOUND when path doesn't resolve")]
        public TestResult TestPathNotFound_ReturnsFailure(IGH_DocumentObject component)
        {
            const string testName = nameof(TestPathNotFound_ReturnsFailure);

            if (component == null) return Skip(testName, "Selection is null");

            // The three segments are meant to match no menu entry, so the test expects false with
            // a reason beginning PATH_NOT_FOUND.
            var success = RightClickMenuApplier.Apply(
                component,
                new[] { "Made", "Up", "Path" },
                "toggle",
                true,
                out var reason
            );

            if (success)
                return Fail(testName, "Expected failure for nonsense path, got success");
            // Only the prefix is compared, so detail after the code is allowed. A null or empty
            // reason counts as a failure.
            if (string.IsNullOrEmpty(reason) || !reason.StartsWith("PATH_NOT_FOUND"))
                return Fail(testName, $"Expected reason starting with PATH_NOT_FOUND, got: '{reason}'");

            return Pass(testName, reason);
        }

        [Test(Description = "Apply Multiline toggle on a GH_Panel")]
        public TestResult TestApplyToggle_PanelMultiline(IGH_DocumentObject component)
        {
            const string testName = nameof(TestApplyToggle_PanelMultiline);

            if (component is not Grasshopper.Kernel.Special.GH_Panel panel)
                return Skip(testName, "Select a Panel component for this test");

            // The target is the opposite of the current value, so a real click is needed. For
            // example, Multiline false gives target true, and a call that changed nothing could
            // not pass.
            var target = !panel.Properties.Multiline;
            var success = RightClickMenuApplier.Apply(
                component,
                new[] { "Multiline" },
                "toggle",
                target,
                out var reason
            );

            if (!success) return Fail(testName, $"Apply returned false: {reason}");
            // A true result is not enough on its own. The property is read back to confirm the
            // menu click actually changed the panel.
            if (panel.Properties.Multiline != target)
                return Fail(testName, $"Toggle clicked but Multiline did not change to {target}");

            return Pass(testName, $"Multiline = {panel.Properties.Multiline}");
        }

        [Test(Description = "Idempotent toggle: second call returns 'noop'")]
        public TestResult TestIdempotentToggle_Skips(IGH_DocumentObject component)
        {
            const string testName = nameof(TestIdempotentToggle_Skips);

            if (component is not Grasshopper.Kernel.Special.GH_Panel panel)
                return Skip(testName, "Select a Panel component for this test");

            // Force toggle on, then call again with target=true
            RightClickMenuApplier.Apply(component, new[] { "Multiline" }, "toggle", true, out _);
            // The first call's result is ignored. Whether it clicked or the panel was already on,
            // Multiline should now be true, so the same request is expected to succeed without
            // clicking again.
            var secondSuccess = RightClickMenuApplier.Apply(component, new[] { "Multiline" }, "toggle", true, out var reason);

            if (!secondSuccess)
                return Fail(testName, $"Second apply should succeed but returned false: {reason}");
            // This is an exact comparison, not a prefix check. An idempotent call must report
            // exactly "noop".
            if (reason != "noop")
                return Fail(testName, $"Expected reason 'noop' on idempotent click, got: '{reason}'");

            return Pass(testName, "Idempotent toggle skipped click");
        }

        [Test(Description = "PROPERTY_VALUE_INVALID when toggle gets non-bool")]
        public TestResult TestToggleInvalidValue_ReturnsFailure(IGH_DocumentObject component)
        {
            const string testName = nameof(TestToggleInvalidValue_ReturnsFailure);

            if (component is not Grasshopper.Kernel.Special.GH_Panel)
                return Skip(testName, "Select a Panel component for this test");

            // A plain object is not a bool, so the toggle action is expected to reject it before
            // clicking anything.
            var success = RightClickMenuApplier.Apply(
                component,
                new[] { "Multiline" },
                "toggle",
                new object(), // not a bool
                out var reason
            );

            if (success)
                return Fail(testName, "Expected failure for non-bool value, got success");
            if (string.IsNullOrEmpty(reason) || !reason.StartsWith("PROPERTY_VALUE_INVALID"))
                return Fail(testName, $"Expected reason starting with PROPERTY_VALUE_INVALID, got: '{reason}'");

            return Pass(testName, reason);
        }

        [Test(Description = "PROPERTY_VALUE_INVALID when radio value not in groupOptions")]
        public TestResult TestRadioInvalidValue_ReturnsFailure(IGH_DocumentObject component)
        {
            const string testName = nameof(TestRadioInvalidValue_ReturnsFailure);

            if (component is not Grasshopper.Kernel.Special.GH_NumberSlider)
                return Skip(testName, "Select a Number Slider for this test");

            // "Sparkly" is chosen so that it matches none of the Wire Display options, and the
            // test expects a PROPERTY_VALUE_INVALID reason.
            var success = RightClickMenuApplier.Apply(
                component,
                new[] { "Wire Display" },
                "radio",
                "Sparkly",
                out var reason
            );

            if (success)
                return Fail(testName, "Expected failure for invalid radio value, got success");
            if (string.IsNullOrEmpty(reason) || !reason.StartsWith("PROPERTY_VALUE_INVALID"))
                return Fail(testName, $"Expected reason starting with PROPERTY_VALUE_INVALID, got: '{reason}'");

            return Pass(testName, reason);
        }

        [Test(Description = "Apply Wire Display radio on a NumberSlider")]
        public TestResult TestApplyRadio_SliderWireDisplay(IGH_DocumentObject component)
        {
            const string testName = nameof(TestApplyRadio_SliderWireDisplay);

            if (component is not Grasshopper.Kernel.Special.GH_NumberSlider)
                return Skip(testName, "Select a Number Slider for this test");

            // "Faint" is expected to be a valid Wire Display option. Only the success flag is
            // checked, not the slider's resulting wire display.
            var success = RightClickMenuApplier.Apply(
                component,
                new[] { "Wire Display" },
                "radio",
                "Faint",
                out var reason
            );

            if (!success) return Fail(testName, $"Apply returned false: {reason}");

            // A successful click may leave the reason null, so "click" stands in for the pass
            // message.
            return Pass(testName, reason ?? "click");
        }

        [Test(Description = "Failure counter snapshot is non-empty after failures and resets")]
        public TestResult TestFailureCounter_AccumulatesAndResets(IGH_DocumentObject component)
        {
            const string testName = nameof(TestFailureCounter_AccumulatesAndResets);

            // Any non-null object will do, because the path below is meant not to resolve on any
            // object.
            if (component == null) return Skip(testName, "Selection is null");

            // Drain any prior state
            RightClickMenuApplier.GetAndResetFailureSummary();

            // Force a failure
            RightClickMenuApplier.Apply(
                component,
                new[] { "Definitely", "Not", "Real" },
                "toggle",
                true,
                out _
            );

            // After the drain above, this snapshot should hold only entries recorded by the forced
            // failure, and at least one must be present.
            var snapshot = RightClickMenuApplier.GetAndResetFailureSummary();
            if (snapshot == null || snapshot.Count == 0)
                return Fail(testName, "Counter should have at least one entry after a forced failure");

            // Second call should be empty
            var snapshot2 = RightClickMenuApplier.GetAndResetFailureSummary();
            // A null snapshot and an empty one both count as a successful reset.
            if (snapshot2 != null && snapshot2.Count > 0)
                return Fail(testName, "Counter should reset to empty after GetAndResetFailureSummary");

            var summary = new List<string>();
            // Each entry becomes Key=Value and the entries are joined with commas, so the pass
            // message shows what was counted.
            foreach (var kv in snapshot) summary.Add($"{kv.Key}={kv.Value}");
            return Pass(testName, string.Join(", ", summary));
        }
    }
}
