using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
namespace RalviLia.Commands
{
    /// <summary>
    /// Command registration for the main-part probe.
    /// </summary>
    public class ProbeMainPartCommand
    {
        [CommandMethod("STEELXPROBEMAINPART", CommandFlags.Modal)]
        public void Run()
        {
        }

        private static string FormatValue(object? v)
        {
            if (v == null) return "(null)";
            if (v is string s) return string.IsNullOrEmpty(s) ? "(vazio)" : $"\"{s}\"";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is double d) return d.ToString("G6");
            if (v is float f) return f.ToString("G6");
            if (v is IEnumerable ie && v is not string)
            {
                var items = new List<string>();
                // Collections are cut at 5 items, shorter than the 10 used by the other
                // formatters; float is formatted here too, with G6 like double.
                foreach (var item in ie) { items.Add(item?.ToString() ?? "(null)"); if (items.Count >= 5) { items.Add("..."); break; } }
                return $"[{string.Join(", ", items)}]";
            }
            return v.ToString() ?? "(null)";
        }
    }
}
