using System;
using System.Collections.Generic;
using Rhino.Geometry;

public class Script_Instance : GH_ScriptInstance
{
    private void RunScript(List<double> vals, object x, ref object a)
    {
        var points = new List<Point3d>();
        // Each index becomes X and its value Y; an empty list gives no points.
        for (int i = 0; i < vals.Count; i++)
            points.Add(new Point3d(i, vals[i], 0));
        a = points;
    }
}
