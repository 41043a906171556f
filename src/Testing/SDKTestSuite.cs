/*
 * Runs reflection-discovered tests against Grasshopper components and reports the outcomes as
 * text. A suite subclass marks public instance methods with the Test attribute, DiscoverTests
 * collects them, and ExecuteTest invokes each one with a component, times it, and turns a thrown
 * exception into an Error result. The assertion helpers build TestResult objects stamped with the
 * suite's MapperName. TestReporter groups finished results by ComponentId into a report, logs a
 * one-line summary and writes the report to a timestamped file. ComponentId and ComponentName stay
 * empty unless the caller sets them, so unset results all fall into one group keyed by the empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Base class for SDK component test suites.
    /// Supports test discovery, execution, and assertion helpers.
    /// </summary>
    public abstract class SDKTestSuite
    {
        /// <summary>
        /// The name of the component mapper being tested (e.g., "MapperKit_Analysis")
        /// </summary>
        public abstract string MapperName { get; }

        /// <summary>
        /// Discovers all test methods in this suite using reflection.
        /// Looks for methods marked with [Test] attribute.
        /// </summary>
        /// <returns>List of test methods</returns>
        public List<MethodInfo> DiscoverTests()
        {
            var testMethods = new List<MethodInfo>();

            // Only public instance methods are searched, including inherited public ones, so
            // static or protected methods marked with Test are never discovered; the protected
            // assertion helpers are excluded for the same reason.
            var methods = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
            foreach (var method in methods)
            {
                var testAttr = method.GetCustomAttribute<TestAttribute>();
                if (testAttr != null)
                {
                    testMethods.Add(method);
                }
            }

            // Returns a new list built from the collected methods, in whatever order reflection
            // reported them.
            return testMethods.ToList();
        }

        /// <summary>
        /// Executes a single test method and returns the result.
        /// </summary>
        /// <param name="testMethod">The test method to execute</param>
        /// <param name="component">The component instance to test against</param>
        /// <returns>TestResult with execution details</returns>
        public TestResult ExecuteTest(MethodInfo testMethod, Grasshopper.Kernel.IGH_DocumentObject component)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Exactly one argument is passed, so a test method must take a single parameter
                // that accepts the component, or Invoke throws and the catch below reports an
                // Error. If the method returns anything other than a TestResult, the cast yields
                // null, setting ExecutionTimeMs throws, and the catch likewise produces an Error
                // result.
                var result = testMethod.Invoke(this, new object[] { component }) as TestResult;
                stopwatch.Stop();
                result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;
                return result;
            }
            catch (System.Exception ex)
            {
                stopwatch.Stop();
                // An exception thrown inside the test body arrives wrapped by Invoke in a
                // TargetInvocationException, so the inner exception is reported. Failures raised
                // by Invoke itself, such as a parameter count mismatch, have no inner exception
                // and are reported as they are.
                var innerEx = ex.InnerException ?? ex;
                var errorResult = TestResult.Error(testMethod.Name, MapperName, innerEx);
                // The catch path also records the elapsed time, so errored tests show how long
                // they ran before throwing.
                errorResult.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;
                return errorResult;
            }
        }

        #region Assertion Helpers

        /// <summary>
        /// Asserts that two values are equal.
        /// </summary>
        protected TestResult AssertEquals<T>(T expected, T actual, string testName, string message = null)
        {
            // The default comparer uses IEquatable<T> when T implements it and Object.Equals
            // otherwise; two nulls count as equal and pass.
            if (EqualityComparer<T>.Default.Equals(expected, actual))
            {
                var result = TestResult.Pass(testName, MapperName, message ?? "Values are equal");
                // Actual is also recorded on a pass, with null shown as the text "null", although
                // the report prints Actual only for failures.
                result.Actual = actual?.ToString() ?? "null";
                return result;
            }
            else
            {
                var msg = message ?? $"Expected: {expected}, Actual: {actual}";
                return TestResult.Fail(testName, MapperName, msg,
                    expected?.ToString() ?? "null",
                    actual?.ToString() ?? "null");
            }
        }

        /// <summary>
        /// Asserts that two values are not equal.
        /// </summary>
        protected TestResult AssertNotEquals<T>(T notExpected, T actual, string testName, string message = null)
        {
            if (!EqualityComparer<T>.Default.Equals(notExpected, actual))
            {
                var result = TestResult.Pass(testName, MapperName, message ?? "Values are not equal");
                result.Actual = actual?.ToString() ?? "null";
                return result;
            }
            else
            {
                var msg = message ?? $"Value should not be: {notExpected}";
                // The expected column reads as a negation, for example "Not 5", because there is
                // no single expected value to show.
                return TestResult.Fail(testName, MapperName, msg,
                    $"Not {notExpected}",
                    actual?.ToString() ?? "null");
            }
        }

        /// <summary>
        /// Asserts that a value is not null.
        /// </summary>
        protected TestResult AssertNotNull(object value, string testName, string message = null)
        {
            if (value != null)
            {
                var result = TestResult.Pass(testName, MapperName, message ?? "Value is not null");
                // Unlike AssertEquals, this stores the raw ToString result, since null has already
                // been ruled out.
                result.Actual = value.ToString();
                return result;
            }
            else
            {
                return TestResult.Fail(testName, MapperName, message ?? "Value should not be null",
                    "Not null", "null");
            }
        }

        /// <summary>
        /// Asserts that a string is not null or empty.
        /// </summary>
        protected TestResult AssertNotNullOrEmpty(string value, string testName, string message = null)
        {
            if (!string.IsNullOrEmpty(value))
            {
                var result = TestResult.Pass(testName, MapperName, message ?? "String is not null or empty");
                result.Actual = value;
                return result;
            }
            else
            {
                return TestResult.Fail(testName, MapperName, message ?? "String should not be null or empty",
                    "Not null or empty", value ?? "null");
            }
        }

        /// <summary>
        /// Asserts that a numeric value is greater than a threshold.
        /// </summary>
        protected TestResult AssertGreaterThan<T>(T value, T threshold, string testName, string message = null)
            where T : System.IComparable<T>
        {
            // A strictly positive CompareTo is required, so a value of 5 against a threshold of 3
            // passes with "5 > 3", while 3 against 3 fails.
            if (value.CompareTo(threshold) > 0)
            {
                var result = TestResult.Pass(testName, MapperName, message ?? $"{value} > {threshold}");
                result.Actual = value.ToString();
                return result;
            }
            else
            {
                return TestResult.Fail(testName, MapperName,
                    message ?? $"Expected > {threshold}, got {value}",
                    $"> {threshold}", value.ToString());
            }
        }

        /// <summary>
        /// Asserts that a numeric value is greater than or equal to a threshold.
        /// </summary>
        protected TestResult AssertGreaterThanOrEqual<T>(T value, T threshold, string testName, string message = null)
            where T : System.IComparable<T>
        {
            // Equality passes here: 3 against 3 gives CompareTo 0 and the message "3 >= 3", where
            // AssertGreaterThan would fail.
            if (value.CompareTo(threshold) >= 0)
            {
                var result = TestResult.Pass(testName, MapperName, message ?? $"{value} >= {threshold}");
                result.Actual = value.ToString();
                return result;
            }
            else
            {
                return TestResult.Fail(testName, MapperName,
                    message ?? $"Expected >= {threshold}, got {value}",
                    $">= {threshold}", value.ToString());
            }
        }

        /// <summary>
        /// Creates a passing test result.
        /// </summary>
        protected TestResult Pass(string testName, string message = null)
        {
            // A null message is replaced with "Test passed" inside TestResult.Pass.
            return TestResult.Pass(testName, MapperName, message);
        }

        /// <summary>
        /// Creates a passing test result with actual value.
        /// </summary>
        protected TestResult Pass(string testName, object actualValue, string message = null)
        {
            var result = TestResult.Pass(testName, MapperName, message);
            result.Actual = actualValue?.ToString() ?? "null";
            return result;
        }

        /// <summary>
        /// Creates a failing test result.
        /// </summary>
        protected TestResult Fail(string testName, string message)
        {
            // Expected and Actual are left empty, so the report prints blank Expected and Actual
            // lines for this failure.
            return TestResult.Fail(testName, MapperName, message);
        }

        /// <summary>
        /// Creates a skipped test result.
        /// </summary>
        protected TestResult Skip(string testName, string reason)
        {
            return TestResult.Skipped(testName, MapperName, reason);
        }

        #endregion
    }

    /// <summary>
    /// Attribute to mark test methods for automatic discovery.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class TestAttribute : Attribute
    {
        /// <summary>
        /// Optional category/tag for the test (e.g., "ReadOnly", "Performance")
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// Optional description of what the test validates
        /// </summary>
        public string Description { get; set; }

        public TestAttribute()
        {
            // Category defaults to "ReadOnly" whenever a usage does not set it; Description stays
            // null unless it is given.
            Category = "ReadOnly";
        }
    }

    /// <summary>
    /// Generates formatted test reports from test results.
    /// </summary>
    public class TestReporter
    {
        /// <summary>
        /// Generates a formatted text report from test results.
        /// </summary>
        public static string GenerateReport(List<TestResult> results, long totalExecutionTimeMs)
        {
            var sb = new System.Text.StringBuilder();

            // GroupBy keeps groups in the order each ComponentId first appears, and results within
            // a group keep their input order.
            var groupedByComponent = results.GroupBy(r => r.ComponentId).ToList();

            // Each {'='} inserts a single '=' character, so after a blank line the header reads "=
            // SDK Unit Test Results =".
            sb.AppendLine($"\n{'=' } SDK Unit Test Results {'='}");
            sb.AppendLine($"Total Execution Time: {totalExecutionTimeMs}ms\n");

            int totalTests = results.Count;
            int passed = results.Count(r => r.Status == TestStatus.Passed);
            int failed = results.Count(r => r.Status == TestStatus.Failed);
            int errors = results.Count(r => r.Status == TestStatus.Error);
            int skipped = results.Count(r => r.Status == TestStatus.Skipped);

            sb.AppendLine($"Summary:");
            sb.AppendLine($"  Total:   {totalTests}");
            // Each percentage is rounded on its own, so the four figures need not add up to 100;
            // with 3 tests and 1 pass, the line shows 33.3.
            sb.AppendLine($"  Passed:  {passed} ({GetPercentage(passed, totalTests)}%)");
            sb.AppendLine($"  Failed:  {failed} ({GetPercentage(failed, totalTests)}%)");
            sb.AppendLine($"  Errors:  {errors} ({GetPercentage(errors, totalTests)}%)");
            sb.AppendLine($"  Skipped: {skipped} ({GetPercentage(skipped, totalTests)}%)");
            sb.AppendLine();

            sb.AppendLine($"Results by Component ({groupedByComponent.Count} components tested):");
            sb.AppendLine();

            foreach (var componentGroup in groupedByComponent)
            {
                var componentId = componentGroup.Key;
                var componentResults = componentGroup.ToList();
                // A group always holds at least one result, and ComponentName defaults to empty,
                // so "Unknown" appears only when the first result's name was set to null. The name
                // comes from that first result even if later results in the group carry a
                // different one.
                var componentName = componentResults.FirstOrDefault()?.ComponentName ?? "Unknown";

                var componentPassed = componentResults.Count(r => r.Status == TestStatus.Passed);
                var componentFailed = componentResults.Count(r => r.Status == TestStatus.Failed);
                var componentErrors = componentResults.Count(r => r.Status == TestStatus.Error);
                var componentSkipped = componentResults.Count(r => r.Status == TestStatus.Skipped);
                var componentTotal = componentResults.Count;

                sb.AppendLine($"Component: {componentName} ({componentId})");
                // Only passes count toward this ratio; skipped tests lower it just as failures and
                // errors do.
                sb.AppendLine($"  Results: {componentPassed}/{componentTotal} passed");

                foreach (var result in componentResults)
                {
                    var icon = GetStatusIcon(result.Status);
                    sb.AppendLine($"    {icon} {result.MapperName}.{result.TestName} ({result.ExecutionTimeMs}ms)");

                    // Only failures print Expected and Actual; errors print the exception message
                    // and stack trace, and skips print their reason as given to Skip.
                    if (result.Status == TestStatus.Failed)
                    {
                        sb.AppendLine($"        Expected: {result.Expected}");
                        sb.AppendLine($"        Actual:   {result.Actual}");
                        sb.AppendLine($"        Message:  {result.Message}");
                    }
                    else if (result.Status == TestStatus.Error)
                    {
                        sb.AppendLine($"        Error: {result.Message}");
                        if (result.Exception != null)
                        {
                            // This is the stack of the unwrapped exception stored by ExecuteTest,
                            // so it points into the test body rather than the reflection call.
                            sb.AppendLine($"        Stack: {result.Exception.StackTrace}");
                        }
                    }
                    else if (result.Status == TestStatus.Skipped)
                    {
                        sb.AppendLine($"        Reason: {result.Message}");
                    }
                }

                sb.AppendLine();
            }

            // This section repeats every failure and error in the original input order, not
            // grouped by component, so problems can be scanned without reading every group.
            if (failed > 0 || errors > 0)
            {
                sb.AppendLine($"{'=' } Failed/Error Tests {'='}");
                foreach (var result in results.Where(r => r.Status == TestStatus.Failed || r.Status == TestStatus.Error))
                {
                    sb.AppendLine($"  {result.MapperName}.{result.TestName} - {result.ComponentName}");
                    sb.AppendLine($"    {result.Message}");
                }
                sb.AppendLine();
            }

            sb.AppendLine($"{'=' } End of Report {'='}");
            return sb.ToString();
        }

        /// <summary>
        /// Logs test results to DevelopmentLogger and saves to file.
        /// </summary>
        public static void LogResults(List<TestResult> results, long totalExecutionTimeMs)
        {
            var report = GenerateReport(results, totalExecutionTimeMs);

            var passed = results.Count(r => r.Status == TestStatus.Passed);
            // Here errors are counted together with failures, unlike the report, which lists them
            // separately.
            var failed = results.Count(r => r.Status == TestStatus.Failed || r.Status == TestStatus.Error);

            DevelopmentLogger.LogInfo("TestReporter", "TestResults",
                $"{passed} passed / {failed} failed ({results.Count} total) in {totalExecutionTimeMs}ms");

            // Only the summary line goes to the logger; the full report is written only to the
            // file.
            SaveResultsToFile(report);
        }

        /// <summary>
        /// Saves test results to a timestamped file.
        /// </summary>
        private static void SaveResultsToFile(string report)
        {
            try
            {
                var settings = Configuration.DevelopmentSettings.Instance;

                // Without a configured directory, saving is skipped with a warning rather than
                // falling back to another location.
                if (string.IsNullOrEmpty(settings.LogDirectory))
                {
                    DevelopmentLogger.LogWarning("TestReporter", "SaveResultsToFile",
                        "LogDirectory not configured in dev-settings.json");
                    return;
                }

                // Results go into a TestResults subfolder of the log directory, which is created
                // on first use.
                var testResultsDir = System.IO.Path.Combine(settings.LogDirectory, "TestResults");
                if (!System.IO.Directory.Exists(testResultsDir))
                {
                    System.IO.Directory.CreateDirectory(testResultsDir);
                }

                // The timestamp uses local time at one-second resolution, so two saves within the
                // same second target the same path and the later WriteAllText overwrites the
                // earlier report.
                var timestamp = System.DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var fileName = $"TestResults_{timestamp}.txt";
                var filePath = System.IO.Path.Combine(testResultsDir, fileName);

                System.IO.File.WriteAllText(filePath, report);
            }
            catch (System.Exception ex)
            {
                // Any failure while reading settings or writing the file is logged and swallowed,
                // so LogResults does not throw because of saving.
                DevelopmentLogger.LogError("TestReporter", ex, "Failed to save test results");
            }
        }

        private static string GetStatusIcon(TestStatus status)
        {
            switch (status)
            {
                case TestStatus.Passed: return "[PASS]";
                case TestStatus.Failed: return "[FAIL]";
                case TestStatus.Error: return "[ERROR]";
                case TestStatus.Skipped: return "[SKIP]";
                // Covers any status value beyond the four handled above, so the report still
                // prints a line for it.
                default: return "[?]";
            }
        }

        private static double GetPercentage(int value, int total)
        {
            // A total of zero returns 0 instead of dividing by zero and printing NaN. Math.Round
            // rounds midpoints to even by default, so 1 of 16 gives 6.25 and prints as 6.2, while
            // 2 of 3 gives 66.666… and prints as 66.7.
            return total == 0 ? 0 : Math.Round((value / (double)total) * 100, 1);
        }
    }

    /// <summary>
    /// Result of a single test execution.
    /// </summary>
    public class TestResult
    {
        public string TestName { get; set; }
        public string MapperName { get; set; }
        public TestStatus Status { get; set; }
        public string Message { get; set; }
        public string Expected { get; set; }
        public string Actual { get; set; }
        /// <summary>
        /// ComponentId is the key the report groups results by; the text fields all default to
        /// empty and are filled in by the caller or the factories below.
        /// </summary>
        public string ComponentId { get; set; }
        public string ComponentName { get; set; }
        public long ExecutionTimeMs { get; set; }
        /// <summary>
        /// Set only by the Error factory; the report reads its stack trace when the status is
        /// Error.
        /// </summary>
        public Exception Exception { get; set; }

        public TestResult(string testName, string mapperName)
        {
            TestName = testName;
            MapperName = mapperName;
            // A result built with this constructor counts as passed until Status is changed, and
            // its strings start empty instead of null so the report never prints blank
            // placeholders from null.
            Status = TestStatus.Passed;
            Message = string.Empty;
            Expected = string.Empty;
            Actual = string.Empty;
            ComponentId = string.Empty;
            ComponentName = string.Empty;
            ExecutionTimeMs = 0;
        }

        public static TestResult Pass(string testName, string mapperName, string message = null)
        {
            return new TestResult(testName, mapperName)
            {
                Status = TestStatus.Passed,
                Message = message ?? "Test passed"
            };
        }

        /// <summary>
        /// Null expected or actual values become empty strings, but the message is stored as given,
        /// so a null message stays null.
        /// </summary>
        public static TestResult Fail(string testName, string mapperName, string message,
            string expected = null, string actual = null)
        {
            return new TestResult(testName, mapperName)
            {
                Status = TestStatus.Failed,
                Message = message,
                Expected = expected ?? string.Empty,
                Actual = actual ?? string.Empty
            };
        }

        public static TestResult Error(string testName, string mapperName, Exception ex)
        {
            return new TestResult(testName, mapperName)
            {
                Status = TestStatus.Error,
                Message = $"Test threw exception: {ex.Message}",
                Exception = ex
            };
        }

        public static TestResult Skipped(string testName, string mapperName, string reason)
        {
            // The reason is stored as the Message, which the report prints on the Reason line.
            return new TestResult(testName, mapperName)
            {
                Status = TestStatus.Skipped,
                Message = reason
            };
        }
    }
}
