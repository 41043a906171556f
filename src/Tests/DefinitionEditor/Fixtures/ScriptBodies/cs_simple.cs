using System;
using Rhino.Geometry;

public class Script_Instance : GH_ScriptInstance
{
    private void RunScript(object x, object y, ref object a)
    {
        // Passes x straight through to a; y is never read.
        a = x;
    }
}
