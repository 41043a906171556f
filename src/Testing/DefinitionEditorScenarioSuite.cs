using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Base class for definition-editor scenario suites.
    ///
    /// A suite holds a set of declarative edits against a named fixture;
    /// each edit is a <see cref="Scenario"/> method returning a
    /// <see cref="DefinitionEditRequest"/>.
    ///
    /// Authoring conventions:
    ///   - Each scenario is a public method returning DefinitionEditRequest.
    ///   - Annotate with [Scenario("name")] so it can be found via
    ///     reflection. The wrapper provides the FixtureContext.
    ///
    /// Subclass and override <see cref="SuiteName"/> and <see cref="Fixture"/>.
    /// The wrapper methods are picked up automatically at runtime via
    /// reflection — no explicit registration needed.
    /// </summary>
    public abstract class DefinitionEditorScenarioSuite
    {
        /// <summary>Display name for results files and UI.</summary>
        public abstract string SuiteName { get; }

        /// <summary>
        /// Fixture the suite's scenarios run against.
        /// </summary>
        public abstract string Fixture { get; }

        /// <summary>
        /// Discover every public Scenario method on the subclass via
        /// reflection. Wraps each into an invokable stored as a
        /// FixtureContext → DefinitionEditRequest function.
        /// </summary>
        public virtual List<ScenarioDescriptor> DiscoverScenarios()
        {
            // Only public instance methods carrying the attribute are collected; a tagged method
            // that is private or static is silently skipped. Each must take exactly one
            // FixtureContext argument, since the wrapper passes a one-element array.
            return GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.GetCustomAttribute<ScenarioAttribute>() != null)
                .Select(WrapMethod)
                .ToList();
        }

        /// <summary>
        /// The descriptor captures this suite instance, so every invocation runs against the same
        /// object and any state the scenario methods keep on it.
        /// </summary>
        private ScenarioDescriptor WrapMethod(MethodInfo method)
        {
            return new ScenarioDescriptor
            {
                Name = method.Name,
                Attribute = method.GetCustomAttribute<ScenarioAttribute>()!,
                Invoke = ctx =>
                {
                    try
                    {
                        // A method returning anything other than a DefinitionEditRequest fails
                        // here with an InvalidCastException at call time, not at discovery.
                        return (DefinitionEditRequest)method.Invoke(this, new object[] { ctx })!;
                    }
                    catch (TargetInvocationException tie)
                    {
                        // Reflection wraps whatever the scenario throws; unwrapping lets test
                        // results report the scenario's own exception rather than
                        // TargetInvocationException. Rethrowing this way resets the inner
                        // exception's stack trace.
                        throw tie.InnerException ?? tie;
                    }
                },
            };
        }
    }
}
