/*
 * Builds a lookup from part marks to 2D drawings and copies each drawing's number, type label and
 * file name onto the matching elements. Load derives a project folder from the model path and
 * reads the DetailDwgExtract.xml list from it. When that file is absent, Load instead parses the
 * .dwg file names in the Details folder. Both paths produce a DrawingIndex whose position
 * dictionary ignores letter case and keeps the first drawing seen for each mark.
 * EnrichWithDrawingData calls Load again on every call and then queries the index once per
 * element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using ClosedXML.Excel;

namespace RalviLia.Services
{
    /// <summary>Registro da Lista de Desenhos 2D.</summary>
    internal class DrawingRecord
    {
        public string DrawingNumber { get; }
        public string FileName { get; }
        public string FileLocation { get; }
        /// <summary>
        /// Comes from the XML drawingType attribute, or from the SP/MP/GA file-name token in the
        /// fallback. A missing or non-numeric attribute leaves -1.
        /// </summary>
        public int DrawingType { get; }     // 0=GA, 1=SP, 2=MP, -1=?
        public string RevisionMark { get; }
        public string DrawingDate { get; }
        public string ApprovalStatus { get; }
        public string PrototypeName { get; }
        /// <summary>
        /// In the XML path this holds the distinct, trimmed, non-empty Item values from MainParts
        /// and SingleParts. In the fallback it holds zero or one mark.
        /// </summary>
        public List<string> Positions { get; }

        public DrawingRecord(string drawingNumber, string fileName, string fileLocation,
            int drawingType, string revisionMark, string drawingDate,
            string approvalStatus, string prototypeName, List<string> positions)
        {
            DrawingNumber = drawingNumber; FileName = fileName;
            FileLocation = fileLocation; DrawingType = drawingType;
            RevisionMark = revisionMark; DrawingDate = drawingDate;
            ApprovalStatus = approvalStatus; PrototypeName = prototypeName;
            Positions = positions;
        }

        /// <summary>
        /// Any value outside 0–2, including the -1 parse default, is labelled "??".
        /// </summary>
        public string TypeLabel => DrawingType switch
        {
            0 => "GA", 1 => "SP", 2 => "MP", _ => "??"
        };

        /// <summary>
        /// In the fallback, FileLocation already ends with a separator; Path.Combine yields the
        /// same path either way.
        /// </summary>
        public string FullPath => !string.IsNullOrEmpty(FileLocation)
            ? Path.Combine(FileLocation, FileName)
            : FileName;
    }

    /// <summary>Service que carrega a Lista de Desenhos 2D do projeto a partir
    /// de `{projeto}\Extracts\DetailDwgExtract.xml` ou, se ele não existir,
    /// dos nomes dos .dwg em `{projeto}\Details`. Cada `DetailFile` do XML
    /// traz os atributos do desenho e as posições em `<MainParts>` e
    /// `<SingleParts>` (`<Item>`).</summary>
    internal static class DrawingListService
    {
        /// <summary>Preenche número, tipo e arquivo do desenho de cada elemento,
        /// procurando pela marca de peça única e, se não achar, pela marca
        /// da peça principal.
        /// </summary>
        public static void EnrichWithDrawingData(List<ElementRecord> elements,
            string dwgPath)
        {
            if (string.IsNullOrEmpty(dwgPath)) return;

            var index = Load(dwgPath);
            if (index is null) return;

            foreach (var elem in elements)
            {
                // The single-part mark is tried first. The main-part mark is used only when that
                // mark is empty or not indexed. An element that matches neither keeps whatever
                // drawing values it already had.
                var drawing = index.FindByPosition(elem.SinglePartMark)
                           ?? index.FindByPosition(elem.MainPartMark);
                if (drawing is null) continue;

                elem.DrawingNumber = drawing.DrawingNumber;
                elem.DrawingType = drawing.TypeLabel;
                elem.DrawingFileName = drawing.FileName;
            }
        }

        public static DrawingIndex? Load(string dwgPath)
        {
            var name = Path.GetFileNameWithoutExtension(dwgPath);
            // For C:\P\Model.dwg, projectSubDir is C:\P\Model and the XML is expected at
            // C:\P\Model\Extracts\DetailDwgExtract.xml.
            var projectSubDir = Path.Combine(
                Path.GetDirectoryName(dwgPath) ?? "", name);
            var xmlPath = Path.Combine(projectSubDir, "Extracts",
                "DetailDwgExtract.xml");
            if (!File.Exists(xmlPath))
            {
                return LoadFromFileNames(projectSubDir);
            }

            var all = new List<DrawingRecord>();
            var byPosition = new Dictionary<string, DrawingRecord>(
                StringComparer.OrdinalIgnoreCase);

            try
            {
                var doc = XDocument.Load(xmlPath);
                foreach (var detailFile in doc.Descendants("DetailFile"))
                {
                    // DetailFile tem MainParts/SingleParts, não atributos diretos
                    var posRaw = detailFile.Elements("MainParts")
                        .Concat(detailFile.Elements("SingleParts"))
                        .SelectMany(p => p.Elements("Item"))
                        .Select(i => i.Value.Trim())
                        .Where(v => v.Length > 0).Distinct().ToList();

                    var number  = detailFile.Attribute("drawingNumber")?.Value ?? "";
                    var fName   = detailFile.Attribute("fileName")?.Value ?? "";
                    var fLoc    = detailFile.Attribute("fileLocation")?.Value ?? "";
                    var rev     = detailFile.Attribute("RevisionMark")?.Value ?? "";
                    var date    = detailFile.Attribute("DrawingDate")?.Value ?? "";
                    var appr    = detailFile.Attribute("ApprovalStatus")?.Value ?? "";
                    var proto   = detailFile.Attribute("prototypeName")?.Value ?? "";
                    var typeStr = detailFile.Attribute("drawingType")?.Value ?? "";
                    // For example, "1" parses to 1 and labels as SP; an empty or non-numeric value
                    // gives -1.
                    int dType = int.TryParse(typeStr, out var t) ? t : -1;

                    var record = new DrawingRecord(number, fName, fLoc, dType,
                        rev, date, appr, proto, posRaw);
                    all.Add(record);

                    foreach (var pos in posRaw)
                    {
                        // The first DetailFile that lists a mark keeps it. A later drawing with
                        // the same mark in any letter case is still added to the list but cannot
                        // be reached through FindByPosition.
                        if (!byPosition.ContainsKey(pos))
                            byPosition[pos] = record;
                    }
                }
            }
            catch
            {
                // Any exception while loading or reading the XML discards everything collected so
                // far and returns null. The file-name fallback is not tried in this case.
                return null;
            }

            return new DrawingIndex(xmlPath, all, byPosition);
        }

        /// <summary>Fallback para quando o XML ainda não existe: monta o índice
        /// olhando os nomes dos .dwg em {projeto}\Details. O nome do arquivo
        /// carrega o número do desenho (token antes do tipo), o tipo (SP/MP/GA)
        /// e, para SP/MP, a posição (token depois do tipo).</summary>
        private static DrawingIndex? LoadFromFileNames(string projectSubDir)
        {
            var detailsDir = Path.Combine(projectSubDir, "Details");
            if (!Directory.Exists(detailsDir)) return null;

            string[] files;
            try { files = Directory.GetFiles(detailsDir, "*.dwg"); }
            catch { return null; }
            if (files.Length == 0) return null;

            var all = new List<DrawingRecord>();
            var byPosition = new Dictionary<string, DrawingRecord>(StringComparer.OrdinalIgnoreCase);

            // Sorting makes the first-wins rule for duplicate positions follow file-name order
            // rather than the order the directory listing returns.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var fileNoExt = Path.GetFileNameWithoutExtension(f);
                // For example, "ABC-12-SP-P101" splits into ABC, 12, SP and P101. The type token
                // sits at index 2, so the number is "12" and the position is "P101". The
                // comparison below is exact and case-sensitive, so "sp" or "SP1" is not treated as
                // a type token.
                var tokens = fileNoExt.Split('-');

                // Procura o token de tipo (SP/MP/GA)
                int typeIdx = -1;
                string typeStr = "";
                for (int k = 0; k < tokens.Length; k++)
                {
                    if (tokens[k] == "SP" || tokens[k] == "MP" || tokens[k] == "GA")
                    {
                        typeIdx = k;
                        typeStr = tokens[k];
                        break;
                    }
                }
                // Skips names with no type token, and names that start with one (such as "SP-P1"),
                // because no number token comes before the type.
                if (typeIdx < 1) continue;

                // DrawingNumber: o token antes do tipo
                var drawNumber = tokens[typeIdx - 1];

                // Position: o token depois do tipo (se houver)
                string position = "";
                // GA drawings, and SP/MP names with nothing after the type, get no position. They
                // stay in Drawings but are never returned by FindByPosition.
                if (typeStr != "GA" && typeIdx + 1 < tokens.Length)
                    position = tokens[typeIdx + 1].Trim();

                // Only SP, MP or GA can reach this point, so the default arm maps GA to 0.
                int drawType = typeStr switch { "SP" => 1, "MP" => 2, _ => 0 };

                var record = new DrawingRecord(
                    drawNumber, Path.GetFileName(f), detailsDir + Path.DirectorySeparatorChar,
                    drawType, "", "", "", "",
                    position.Length > 0 ? new List<string> { position } : new List<string>());
                all.Add(record);
                if (position.Length > 0 && !byPosition.ContainsKey(position))
                    byPosition[position] = record;
            }

            // Reached when every file was skipped by the type-token rule.
            if (all.Count == 0) return null;

            // In this case XmlPath holds the Details directory, not an XML file.
            return new DrawingIndex(detailsDir, all, byPosition);
        }
    }

    /// <summary>Índice em memória da Lista de Desenhos 2D.</summary>
    internal class DrawingIndex
    {
        private readonly Dictionary<string, DrawingRecord> _byPosition;

        public string XmlPath { get; }
        public IReadOnlyList<DrawingRecord> Drawings { get; }

        public DrawingIndex(string xmlPath, List<DrawingRecord> drawings,
            Dictionary<string, DrawingRecord> byPosition)
        {
            XmlPath = xmlPath;
            Drawings = drawings;
            _byPosition = byPosition;
        }

        public DrawingRecord? FindByPosition(string? positionMark)
        {
            // Returning early keeps a null key away from TryGetValue, which throws on null.
            if (string.IsNullOrEmpty(positionMark)) return null;
            return _byPosition.TryGetValue(positionMark, out var d) ? d : null;
        }

        /// <summary>Posições do projeto que
        /// não apareceram em nenhum DWG extraído.</summary>
        public List<string> UndetailedPositions(IEnumerable<string> allPositions)
        {
            var result = new List<string>();
            foreach (var pos in allPositions)
            {
                if (string.IsNullOrEmpty(pos)) continue;
                // The lookup ignores letter case. Duplicates in the input are not collapsed, so a
                // repeated undetailed mark is added once per occurrence.
                if (!_byPosition.ContainsKey(pos))
                    result.Add(pos);
            }
            return result;
        }
    }
}
