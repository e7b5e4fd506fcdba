using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

namespace RalviLia.Commands
{
    public class ProbeAllCommand
    {
        [CommandMethod("STEELXPROBEALL", CommandFlags.Modal)]
        public void Run()
        {
        }

        /// <summary>
        /// Turns a value into one report line. Empty strings show as "(vazio)", so they differ from
        /// null.
        /// </summary>
        private static string FormatValue(object v)
        {
            if (v == null) return "(null)";
            if (v is string s) return string.IsNullOrEmpty(s) ? "(vazio)" : $"\"{s}\"";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is double d) return d.ToString("G6");
            if (v is float f) return f.ToString("G6");
            // Strings are enumerable, so they are caught earlier. Only the first five items are
            // printed, then "..." is appended.
            if (v is System.Collections.IEnumerable e2 && !(v is string))
            {
                var items = new List<string>();
                foreach (var item in e2)
                {
                    items.Add(item?.ToString() ?? "(null)");
                    if (items.Count >= 5) { items.Add("..."); break; }
                }
                return $"[{string.Join(", ", items)}]";
            }
            // ToString may return null on some types, hence the fallback.
            return v.ToString() ?? "(null)";
        }
    }
}
