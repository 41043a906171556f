/*
 * Records the host's operating system, Rhino, Grasshopper, .NET runtime and executing assembly
 * versions, and compares two such records field by field. GetSnapshot reads each value through
 * SafeGet, so a read that throws leaves its field null instead of failing the whole snapshot;
 * Matches then tells a caller whether a fresh snapshot differs from an earlier one.
 */
using System;
using GH_Plugin.InlineChat.Configuration;
using System.Runtime.InteropServices;

namespace GH_Plugin.InlineChat.Services
{
    /// <summary>Description of the local runtime environment.</summary>
    public sealed class EnvironmentSnapshot
    {
        public string OperatingSystem { get; set; }

        public string RhinoVersion { get; set; }

        public string GrasshopperVersion { get; set; }

        public string DotNetVersion { get; set; }

        public string AntVersion { get; set; }

        /// <summary>
        /// Returns true when <paramref name="other"/> carries the same environment.
        /// </summary>
        public bool Matches(EnvironmentSnapshot other)
        {
            // A null argument never matches, so a missing earlier snapshot counts as a change.
            if (other == null) return false;
            // string.Equals treats two nulls as equal, so a field that could not be read on both
            // sides still matches.
            return string.Equals(OperatingSystem, other.OperatingSystem, StringComparison.Ordinal)
                && string.Equals(RhinoVersion, other.RhinoVersion, StringComparison.Ordinal)
                && string.Equals(GrasshopperVersion, other.GrasshopperVersion, StringComparison.Ordinal)
                && string.Equals(DotNetVersion, other.DotNetVersion, StringComparison.Ordinal)
                && string.Equals(AntVersion, other.AntVersion, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Gathers the runtime environment; values that cannot be read are left null.
    /// </summary>
    public static class EnvironmentInfoProvider
    {
        public static EnvironmentSnapshot GetSnapshot()
        {
            // Each field is read on its own, so one failing read does not stop the others.
            return new EnvironmentSnapshot
            {
                OperatingSystem = SafeGet(() => Environment.OSVersion?.ToString()),
                RhinoVersion = SafeGet(() => Rhino.RhinoApp.Version?.ToString()),
                GrasshopperVersion = SafeGet(() => Grasshopper.Versioning.Version.ToString()),
                DotNetVersion = SafeGet(() => RuntimeInformation.FrameworkDescription),
                AntVersion = SafeGet(() => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString())
            };
        }

        /// <summary>
        /// Turns any exception thrown by the read into null, the same value a read that returns
        /// null gives.
        /// </summary>
        private static string SafeGet(Func<string> read)
        {
            try { return read(); }
            catch { return null; }
        }
    }
}
