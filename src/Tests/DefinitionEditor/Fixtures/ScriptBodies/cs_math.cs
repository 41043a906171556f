using System;
using System.Collections.Generic;
using Rhino.Geometry;

public class Script_Instance : GH_ScriptInstance
{
    private void RunScript(object x, object y, ref object a)
    {
        var values = new List<double>();
        // Ten samples from sin(0) = 0 to sin(0.9π); i = 5 gives sin(π/2) = 1.
        for (int i = 0; i < 10; i++)
            values.Add(Math.Sin(i * Math.PI / 10));
        a = values;
    }
}
