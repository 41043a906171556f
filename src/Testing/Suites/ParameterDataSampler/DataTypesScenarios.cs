/*
 * Returns every object in the DataTypes fixture, unfiltered, as the input of one sampler scenario,
 * so each data type placed on that canvas is sampled in a single run.
 */
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace GH_Plugin.InlineChat.Testing.Suites.ParameterDataSampler
{
    // Samples representative data types across the fixture canvas.
    public class DataTypesScenarios : ParameterDataSamplerScenarioSuite
    {
        public override string SuiteName => "DataTypes";
        public override string Fixture => "DataTypes";

        [Scenario(Description = "Samples representative data types across the canvas")]
        public IEnumerable<IGH_DocumentObject> TestSampling(FixtureContext ctx) => ctx.AllFixtureObjects;
    }
}
