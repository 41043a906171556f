/*
 * Turns an /connect or /disconnect endpoint token into a ConnectionEndpoint by resolving the part
 * before the first dot to a selected object, then reading any suffix as a parameter index or name;
 * failures return false with a message in err.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Parse an endpoint token used by /connect and /disconnect. Accepts:
    ///   s1            → whole-component endpoint for selection ref #1
    ///   s1.0          → index endpoint
    ///   s1.A          → name endpoint
    /// </summary>
    internal static class EndpointParser
    {
        public static bool TryParse(string token, IList<IGH_DocumentObject> selected,
                                    out ConnectionEndpoint ep, out string err)
        {
            ep = null; err = null;
            if (string.IsNullOrWhiteSpace(token)) { err = "empty endpoint"; return false; }

            // Only the first dot splits, so "s1.a.b" resolves s1 and keeps "a.b" as the name; ".0"
            // leaves an empty ref, which needs exactly one selected component.
            int dot = token.IndexOf('.');
            string refPart, paramPart;
            if (dot < 0) { refPart = token; paramPart = null; }
            else        { refPart = token.Substring(0, dot); paramPart = token.Substring(dot + 1); }

            if (!SelectionResolver.TryResolve(refPart, selected, out var obj, out err))
                return false;

            ep = new ConnectionEndpoint { InstanceGuid = obj.InstanceGuid.ToString() };
            // A trailing dot, as in "s1.", leaves the endpoint whole-component.
            if (!string.IsNullOrEmpty(paramPart))
            {
                // Integer suffixes such as "0" become an index; anything else is a name.
                if (int.TryParse(paramPart,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int idx))
                {
                    ep.ParameterIndex = idx;
                }
                else
                {
                    ep.ParameterName = paramPart;
                }
            }
            return true;
        }
    }
}
