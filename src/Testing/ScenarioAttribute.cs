using System;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Marks a scenario method for discovery by the scenario suites.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class ScenarioAttribute : Attribute
    {
        /// <summary>What the scenario does.</summary>
        public string Description { get; set; }

        /// <summary>True when at least one operation of the scenario is meant to fail.</summary>
        public bool ExpectFailure { get; set; }

        /// <summary>Pause between operations in demo mode; null means the runner's default.</summary>
        public int? DemoStepDelayMs { get; set; }
    }
}
