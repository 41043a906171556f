/*
 * Builds the ScriptCodeInjection suite's scenarios on the ScriptComponents fixture. Each scenario
 * sends one setScriptCode operation that sets a script component's code to a given body. LoadBody
 * reads a body file from the project's script-bodies folder. InjectBody wraps any body text, read
 * from file or written inline, into the request for the object with the given nickname. Python
 * bodies go to the component nicknamed "python" and C# bodies to "csharp", except the one that
 * reads 'vals', which targets "csharp_with_vals".
 */
using System.IO;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Testing.Suites.DefinitionEditor
{
    /// <summary>
    /// Exercises the <c>setScriptCode</c> operation against two kinds of body:
    /// a body loaded from a file in
    /// <c>Tests/DefinitionEditor/Fixtures/ScriptBodies/</c>, and an inline body
    /// passed as a string on the operation. Covers Python and C# bodies in three
    /// shapes — a trivial one-liner, a multi-line loop, and a Rhino.Geometry-aware loop.
    /// </summary>
    public class ScriptCodeInjectionScenarios : DefinitionEditorScenarioSuite
    {
        public override string SuiteName => "ScriptCodeInjection";
        public override string Fixture   => "ScriptComponents";

        // Body files live under Tests/DefinitionEditor/Fixtures/ScriptBodies, relative
        // to the project root reported by DevelopmentSettings.
        private const string ScriptBodiesRelDir = @"Tests\DefinitionEditor\Fixtures\ScriptBodies";

        /// <summary>
        /// When GetProjectRoot returns null, the root becomes empty, so Path.Combine yields just
        /// the relative folder and the file is read relative to the process's current directory. A
        /// missing file makes File.ReadAllText throw before any request is built.
        /// </summary>
        private static string LoadBody(string fileName)
        {
            string root = DevelopmentSettings.GetProjectRoot() ?? string.Empty;
            return File.ReadAllText(Path.Combine(root, ScriptBodiesRelDir, fileName));
        }

        /// <summary>
        /// Every scenario funnels through here, so each request has exactly one operation with
        /// OperationId "inject". For from-file bodies, the file is read as an argument before this
        /// nickname lookup runs.
        /// </summary>
        private static DefinitionEditRequest InjectBody(string targetNickname, FixtureContext ctx, string body)
        {
            var obj = ctx.FindByNickname(targetNickname);
            return new DefinitionEditRequest
            {
                Operations = new System.Collections.Generic.List<EditOperation>
                {
                    new EditOperation
                    {
                        Type         = "setScriptCode",
                        OperationId  = "inject",
                        InstanceGuid = obj.InstanceGuid.ToString(),
                        ScriptCode   = body
                    }
                }
            };
        }

        // ---------------- From-file bodies ----------------

        [Scenario(Description = "Inject py_simple.py (trivial one-liner) into the python script component")]
        public DefinitionEditRequest TestInjectPythonBodyFromFileSimple(FixtureContext ctx)
            => InjectBody("python", ctx, LoadBody("py_simple.py"));

        [Scenario(Description = "Inject py_math.py (Fibonacci loop) into the python script component")]
        public DefinitionEditRequest TestInjectPythonBodyFromFileMath(FixtureContext ctx)
            => InjectBody("python", ctx, LoadBody("py_math.py"));

        [Scenario(Description = "Inject py_rhino.py (Rhino.Geometry point list) into the python script component")]
        public DefinitionEditRequest TestInjectPythonBodyFromFileRhino(FixtureContext ctx)
            => InjectBody("python", ctx, LoadBody("py_rhino.py"));

        [Scenario(Description = "Inject cs_simple.cs (full class, x+y) into the csharp script component")]
        public DefinitionEditRequest TestInjectCSharpBodyFromFileSimple(FixtureContext ctx)
            => InjectBody("csharp", ctx, LoadBody("cs_simple.cs"));

        [Scenario(Description = "Inject cs_math.cs (factorial loop) into the csharp script component")]
        public DefinitionEditRequest TestInjectCSharpBodyFromFileMath(FixtureContext ctx)
            => InjectBody("csharp", ctx, LoadBody("cs_math.cs"));

        /// <summary>
        /// This C# body reads an input called 'vals', so it is paired with the csharp_with_vals
        /// component rather than the plain csharp one.
        /// </summary>
        [Scenario(Description = "Inject cs_rhino.cs (list of Point3d from 'vals') into the csharp_with_vals component")]
        public DefinitionEditRequest TestInjectCSharpBodyFromFileRhino(FixtureContext ctx)
            => InjectBody("csharp_with_vals", ctx, LoadBody("cs_rhino.cs"));

        // ---------------- Inline bodies ----------------

        [Scenario(Description = "Inject an inline one-line Python body")]
        public DefinitionEditRequest TestInjectPythonBodyInlineOneLiner(FixtureContext ctx)
            => InjectBody("python", ctx, "out = x + 1");

        /// <summary>
        /// The body uses \n separators and ends with a newline. With x = 2, scaled becomes 6 and
        /// out is set to 6.
        /// </summary>
        [Scenario(Description = "Inject an inline multi-line Python body (assignment + comment + result)")]
        public DefinitionEditRequest TestInjectPythonBodyInlineMultiline(FixtureContext ctx)
        {
            string body = "# scaled echo of the input\nscaled = x * 3\nout = scaled\n";
            return InjectBody("python", ctx, body);
        }

        [Scenario(Description = "Inject an inline minimal C# class with a single-statement RunScript body")]
        public DefinitionEditRequest TestInjectCSharpBodyInlineOneLiner(FixtureContext ctx)
        {
            // The inline C# body is a complete class deriving from GH_ScriptInstance, with
            // RunScript(double x, double y, ref object A) as its entry point. With x = 5 and y =
            // 2, it assigns A = 3.
            string body =
                "using Rhino.Geometry;\n" +
                "using Grasshopper.Kernel;\n" +
                "\n" +
                "public class Script_Instance : GH_ScriptInstance\n" +
                "{\n" +
                "    public void RunScript(double x, double y, ref object A) { A = x - y; }\n" +
                "}\n";
            return InjectBody("csharp", ctx, body);
        }

        [Scenario(Description = "Inject an inline multi-statement C# RunScript using a local variable")]
        public DefinitionEditRequest TestInjectCSharpBodyInlineMultiline(FixtureContext ctx)
        {
            // Same class shape as the one-liner, but with a multi-statement RunScript. With x = 4
            // and y = 1, scaled is 8.0 and shifted is 9.0, which is what A receives.
            string body =
                "using Rhino.Geometry;\n" +
                "using Grasshopper.Kernel;\n" +
                "\n" +
                "public class Script_Instance : GH_ScriptInstance\n" +
                "{\n" +
                "    public void RunScript(double x, double y, ref object A)\n" +
                "    {\n" +
                "        double scaled = x * 2.0;\n" +
                "        double shifted = scaled + y;\n" +
                "        A = shifted;\n" +
                "    }\n" +
                "}\n";
            return InjectBody("csharp", ctx, body);
        }
    }
}
