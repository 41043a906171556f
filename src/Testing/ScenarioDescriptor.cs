using System;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// One discovered definition-editor scenario: its name, its attribute and the call that
    /// builds its request against the loaded fixture.
    /// </summary>
    public class ScenarioDescriptor
    {
        public string Name { get; set; }
        public ScenarioAttribute Attribute { get; set; }
        public Func<FixtureContext, DefinitionEditRequest> Invoke { get; set; }
    }
}
