using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RalviLia.Services
{
    /// <summary>Um desenho do projeto: vem de um db revision_*.db, cujo nome
    /// traz o número e o tipo (GA/SP/MP) do desenho.</summary>
    public sealed class DrawingDbEntry
    {
        /// <summary>Nº — token antes do tipo no nome do arquivo, p.ex.
        /// "1" em revision_PRJ-001_1_SP_20250101.db.</summary>
        public string Number { get; set; } = "";
        public string Type { get; set; } = "";       // GA | SP | MP ("?" se não achado)
        public string BaseName { get; set; } = "";   // PRJ-001_1_SP
        public string DbPath { get; set; } = "";
        public string DwgPath { get; set; } = "";    // .dwg correspondente, se achado
        public string Label => $"{Number}  {Type}  {BaseName}";
    }

    /// <summary>Escopo de desenhos: enumera os revision_*.db do projeto e
    /// extrai os handles citados em cada desenho.</summary>
    internal static class DrawingScopeService
    {
        /// <summary>Enumera os desenhos do projeto varrendo recursivamente a
        /// subpasta com o nome do modelo (ou, se ela não existe, a pasta do
        /// .dwg): cada revision_*.db é um desenho, sem repetir a mesma chave.
        ///
        /// A chave é o nome sem o prefixo "revision_" e sem o último trecho
        /// após "_"; o tipo é o primeiro token de duas letras maiúsculas que
        /// vem depois de um token com dígito, e o número é esse token. O .dwg
        /// correspondente é procurado primeiro em Details/ ao lado da pasta
        /// Databases e, se faltar, pela chave em toda a árvore.</summary>
        public static List<DrawingDbEntry> ListDrawings(string modelDwgPath)
        {
            var list = new List<DrawingDbEntry>();
            if (string.IsNullOrEmpty(modelDwgPath)) return list;
            var modelName = Path.GetFileNameWithoutExtension(modelDwgPath);
            var baseDir = Path.GetDirectoryName(modelDwgPath) ?? "";
            // A varredura começa pela subpasta com o nome do .dwg; se ela não
            // existe, cai no próprio dir do .dwg.
            var scanRoot = Path.Combine(baseDir, modelName);
            if (!Directory.Exists(scanRoot))
                scanRoot = baseDir;
            if (!Directory.Exists(scanRoot)) return list;

            string[] dbFiles;
            try
            {
                dbFiles = Directory.GetFiles(scanRoot, "revision_*.db", SearchOption.AllDirectories);
            }
            catch { return list; }

            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dbFile in dbFiles)
            {
                var fileName = Path.GetFileNameWithoutExtension(dbFile);
                if (fileName.StartsWith("revision_", StringComparison.OrdinalIgnoreCase))
                    fileName = fileName.Substring("revision_".Length);
                // For example, revision_PRJ-001_1_SP_20250101 becomes PRJ-001_1_SP_20250101, and
                // the key is PRJ-001_1_SP. A name with no "_" after the prefix keeps the whole
                // name as the key.
                var lastSep = fileName.LastIndexOf('_');
                var key = lastSep > 0 ? fileName.Substring(0, lastSep) : fileName;
                var tokens = key.Split(new[] { '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToArray();

                int typeIdx = -1;
                // The loop starts at 1 because the type token needs a token before it that
                // contains a digit. In PRJ-001_1_SP the "1" before SP qualifies. A two-letter
                // token after a token with no digit is ignored.
                for (int k = 1; k < tokens.Length; k++)
                {
                    var tok = tokens[k];
                    if (tok.Length == 2 && tok[0] >= 'A' && tok[0] <= 'Z' && tok[1] >= 'A' && tok[1] <= 'Z'
                        && Regex.IsMatch(tokens[k - 1], @"\d"))
                    {
                        typeIdx = k;
                        break;
                    }
                }
                var number = typeIdx > 0 ? tokens[typeIdx - 1] : "";
                // When no type is found, both typeIdx and the number are unset, so the entry gets
                // an empty Number and type "?". EnrichSpMpNumbers then skips it.
                var type = typeIdx >= 0 ? tokens[typeIdx] : "?";

                // Several revision dbs with different last segments share the same key. Only the
                // first one returned by GetFiles is kept, and that order is not sorted here.
                if (!seenKeys.Add(key)) continue;

                var dwgPath = "";
                var dbDir = Path.GetDirectoryName(dbFile) ?? "";
                if (Path.GetFileName(dbDir).Equals("Databases", StringComparison.OrdinalIgnoreCase))
                {
                    var candidate = Path.Combine(Path.GetDirectoryName(dbDir) ?? "", "Details", key + ".dwg");
                    if (File.Exists(candidate)) dwgPath = candidate;
                }
                if (string.IsNullOrEmpty(dwgPath))
                {
                    try
                    {
                        // This fallback scans the whole tree again for every entry. Only the first
                        // match is taken, and errors leave DwgPath empty.
                        dwgPath = Directory.GetFiles(scanRoot, key + ".dwg", SearchOption.AllDirectories)
                            .FirstOrDefault() ?? "";
                    }
                    catch { }
                }

                list.Add(new DrawingDbEntry
                {
                    Number = number,
                    Type = type,
                    BaseName = key,
                    DbPath = dbFile,
                    DwgPath = dwgPath
                });
            }

            // Entries are sorted by type using the default comparer, then by number as text, so
            // "10" comes before "9".
            return list
                .OrderBy(d => d.Type)
                .ThenBy(d => d.Number, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Anota em cada elemento os desenhos SP/MP cujo db cita o
        /// handle dele.</summary>
        public static void EnrichSpMpNumbers(List<ElementRecord> all, string modelDwgPath)
        {
            var drawings = ListDrawings(modelDwgPath);
            if (drawings.Count == 0) return;

            foreach (var d in drawings)
            {
                bool isSp = string.Equals(d.Type, "SP", StringComparison.OrdinalIgnoreCase);
                bool isMp = string.Equals(d.Type, "MP", StringComparison.OrdinalIgnoreCase);
                if (!isSp && !isMp) continue;

                // Each drawing's db is read separately, so one drawing's handles are never
                // credited to another drawing.
                var h = HandlesFor(new[] { d });
                // BaseName is shown instead of the short number because numbers can repeat across
                // prefixes. The number is used only when BaseName is blank.
                var display = string.IsNullOrWhiteSpace(d.BaseName) ? d.Number : d.BaseName;
                foreach (var r in all)
                {
                    if (string.IsNullOrEmpty(r.Handle) || !h.Contains(r.Handle)) continue;
                    var list = isSp ? r.SpDrawingNumbers : r.MpDrawingNumbers;
                    // The Contains check keeps the list free of duplicates when two entries share
                    // the same display value.
                    if (!list.Contains(display)) list.Add(display);
                }
            }
        }

        /// <summary>Reúne os handles distintos da tabela tObjDimPts dos dbs
        /// dos desenhos informados.</summary>
        public static System.Collections.Generic.HashSet<string> HandlesFor(
            System.Collections.Generic.IEnumerable<DrawingDbEntry> drawings)
        {
            var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The SQLite native provider is set on every call, before any connection is opened.
            SQLitePCL.raw.SetProvider(new SQLitePCL.SQLite3Provider_e_sqlite3());
            foreach (var d in drawings)
            {
                if (string.IsNullOrEmpty(d.DbPath) || !File.Exists(d.DbPath)) continue;
                try
                {
                    // Read-only mode keeps the drawing dbs unchanged. A db that cannot be opened,
                    // is locked, or has no tObjDimPts table is skipped silently, so its handles
                    // are simply missing from the result.
                    using var c = new SqliteConnection("Data Source=" + d.DbPath + ";Mode=ReadOnly");
                    c.Open();
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = "SELECT DISTINCT Handle FROM tObjDimPts";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // Values are read as text whatever the column type, so numeric handles
                        // still compare by their string form, ignoring case.
                        var handle = r.IsDBNull(0) ? "" : r.GetValue(0)?.ToString() ?? "";
                        if (handle.Length > 0) handles.Add(handle);
                    }
                }
                catch { /* db inacessível: ignora */ }
            }
            return handles;
        }
    }
}
