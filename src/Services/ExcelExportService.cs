/*
 * Builds an Excel workbook of element totals with ClosedXML and saves it to the given path. Export
 * resolves the requested column names against ColumnCatalog. It then optionally writes three
 * summary sheets (bill of materials, per part mark, per sub-assembly) and always writes a raw list
 * sheet last. Each sheet writer moves a row cursor forward through helpers that return the next
 * free row. It keeps the first data row of each section so WriteTotalRow can put a SUM formula
 * over exactly that section's rows. Records are routed to sections by comparing their Category
 * string with fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace RalviLia.Services
{
	internal static class ExcelExportService
	{
		private const double MmPerInch = 25.4;

		/// <summary>
		/// Converts millimetres to inches, rounded to 4 decimals, e.g. 20 mm gives 20 / 25.4 =
		/// 0.787401… and is written as 0.7874.
		/// </summary>
		private static double ToInch(double mm)
		{
			return Math.Round(mm / MmPerInch, 4);
		}

		/// <summary>
		/// Sort key for part marks: numeric marks sort by value, so "2" comes before "10" unlike
		/// plain string order. Marks that do not parse, including null, get MaxValue and land after
		/// every numeric mark; callers then break ties with ThenBy on the string key.
		/// </summary>
		private static double MarkSort(string s)
		{
			return double.TryParse(s, out var v) ? v : double.MaxValue;
		}

		/// <summary>
		/// Uses ModelDataService.CollectElements(false) as the row source and every catalog column,
		/// in catalog order, for the raw list.
		/// </summary>
		public static string Export(string outputPath)
		{
			List<ElementRecord> allRows = ModelDataService.CollectElements(false);
			var keys = ColumnCatalog.All.Select(c => c.PropertyName).ToList();
			return Export(outputPath, allRows, keys);
		}

		/// <summary>
		/// Returns outputPath unchanged. allSheets false yields a workbook with only the raw list
		/// sheet.
		/// </summary>
		public static string Export(string outputPath, List<ElementRecord> rows, List<string> columnPropertyNames, bool allSheets = true)
		{
			// Maps each requested name to the first catalog entry with that PropertyName, keeping
			// the caller's order. Names not in the catalog are dropped without error, and a
			// repeated name produces a repeated column.
			List<ColumnMeta> metas = (from n in columnPropertyNames
				select Array.Find(ColumnCatalog.All, c => c.PropertyName == n) into c
				where c != null
				select c).ToList();
			using XLWorkbook wb = new XLWorkbook();
			// Sheets are appended in call order, so the raw list always follows the summary sheets
			// when they are present.
			if (allSheets)
			{
				WriteBomSheet(wb, rows);
				WritePositionSheet(wb, rows);
				WriteSubAssemblySheet(wb, rows);
			}
			WriteElementsSheet(wb, rows, metas);
			wb.SaveAs(outputPath);
			return outputPath;
		}

		private static void WriteBomSheet(XLWorkbook wb, List<ElementRecord> allRows)
		{
			// Five sections are stacked on one sheet: beams by name, plates by thickness, plates
			// by name, bolts, anchors, then grating. Each section is a title, a header row, one
			// row per group, a total row and a two-row gap.
			IXLWorksheet ws = wb.Worksheets.Add("BOM LIST");
			int r = 1;
			r = WriteSectionTitle(ws, r, "PERFIS / VIGAS  (por Nome)", XLColor.FromArgb(31, 73, 125), 6);
			r = WriteRowHeaders(ws, r, XLColor.SteelBlue, "Nome", "Qtd", "Comp. Total (m)", "Peso Bruto Total (kg)", "Área Pintura (m²)");
			List<IGrouping<string, ElementRecord>> vigaGroups = allRows.Where(x => x.Category == "Viga").GroupBy(x => x.ElementName).OrderBy(g => g.Key)
				.ToList();
			// First data row of the section, needed by WriteTotalRow to bound its SUM range.
			int vigaStart = r;
			using (List<IGrouping<string, ElementRecord>>.Enumerator enumerator = vigaGroups.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					IGrouping<string, ElementRecord> vigaGroup = enumerator.Current;
					ws.Cell(r, 1).Value = vigaGroup.Key;
					ws.Cell(r, 2).Value = vigaGroup.Count();
					// LengthNet is summed in millimetres and divided by 1000 for metres, e.g. 6000
					// + 4500 = 10500 mm is written as 10.5.
					ws.Cell(r, 3).Value = Math.Round(vigaGroup.Sum(x => x.LengthNet) / 1000.0, 3);
					ws.Cell(r, 4).Value = Math.Round(vigaGroup.Sum(x => x.WeightKgGross), 2);
					ws.Cell(r, 5).Value = Math.Round(vigaGroup.Sum(x => x.PaintAreaM2), 3);
					ApplyDataRow(ws, r, 5);
					r++;
				}
			}
			// The total row goes directly under the last group. With no beams, r still equals
			// vigaStart, WriteTotalRow writes nothing, and the gap below still follows.
			WriteTotalRow(ws, r, vigaStart, 5, new int[4] { 2, 3, 4, 5 });
			r += 2;
			r = WriteSectionTitle(ws, r, "CHAPAS  (por Espessura)", XLColor.FromArgb(68, 84, 106), 6);
			r = WriteRowHeaders(ws, r, XLColor.FromArgb(112, 128, 144), "Espessura (mm)", "Qtd", "Peso c/ Processamentos (kg)", "Peso Bruto (kg)", "Área Chapa (m²)", "Área Pintura (m²)");
			// Plates are grouped on the exact double Thickness, so values that differ in any digit
			// form separate rows.
			List<IGrouping<double, ElementRecord>> chapaTGroups = allRows.Where(x => x.Category == "Chapa").GroupBy(x => x.Thickness).OrderBy(g => g.Key)
				.ToList();
			int chapaTStart = r;
			foreach (IGrouping<double, ElementRecord> chapaTGroup in chapaTGroups)
			{
				ws.Cell(r, 1).Value = chapaTGroup.Key;
				ws.Cell(r, 2).Value = chapaTGroup.Count();
				ws.Cell(r, 3).Value = Math.Round(chapaTGroup.Sum(x => x.WeightKg), 2);
				ws.Cell(r, 4).Value = Math.Round(chapaTGroup.Sum(x => x.WeightKgGross), 2);
				ws.Cell(r, 5).Value = Math.Round(chapaTGroup.Sum(x => x.PlateAreaM2), 3);
				ws.Cell(r, 6).Value = Math.Round(chapaTGroup.Sum(x => x.PaintAreaM2), 3);
				ApplyDataRow(ws, r, 6);
				r++;
			}
			WriteTotalRow(ws, r, chapaTStart, 6, new int[5] { 2, 3, 4, 5, 6 });
			r += 2;
			r = WriteSectionTitle(ws, r, "CHAPAS  (por Nome)", XLColor.FromArgb(68, 84, 106), 6);
			r = WriteRowHeaders(ws, r, XLColor.FromArgb(112, 128, 144), "Nome", "Qtd", "Peso c/ Processamentos (kg)", "Peso Bruto (kg)", "Área Chapa (m²)", "Área Pintura (m²)");
			List<IGrouping<string, ElementRecord>> chapaNGroups = allRows.Where(x => x.Category == "Chapa").GroupBy(x => x.ElementName).OrderBy(g => g.Key)
				.ToList();
			int chapaNStart = r;
			foreach (IGrouping<string, ElementRecord> chapaNGroup in chapaNGroups)
			{
				ws.Cell(r, 1).Value = chapaNGroup.Key;
				ws.Cell(r, 2).Value = chapaNGroup.Count();
				ws.Cell(r, 3).Value = Math.Round(chapaNGroup.Sum(x => x.WeightKg), 2);
				ws.Cell(r, 4).Value = Math.Round(chapaNGroup.Sum(x => x.WeightKgGross), 2);
				ws.Cell(r, 5).Value = Math.Round(chapaNGroup.Sum(x => x.PlateAreaM2), 3);
				ws.Cell(r, 6).Value = Math.Round(chapaNGroup.Sum(x => x.PaintAreaM2), 3);
				ApplyDataRow(ws, r, 6);
				r++;
			}
			WriteTotalRow(ws, r, chapaNStart, 6, new int[5] { 2, 3, 4, 5, 6 });
			r += 2;
			r = WriteSectionTitle(ws, r, "PARAFUSOS", XLColor.FromArgb(123, 31, 31), 7);
			r = WriteRowHeaders(ws, r, XLColor.FromArgb(176, 58, 58), "Norma", "Diâm. (mm)", "Diâm. (pol)", "Compr. (mm)", "Compr. (pol)", "Grau", "Qtd Total");
			// The grade is part of the grouping key but not of the sort. Because OrderBy is
			// stable, equal standard/diameter/length groups keep first-appearance order.
			List<IGrouping<(string BoltStandard, double BoltDiameter, double BoltLength, string BoltGrade), ElementRecord>> boltGroups = allRows.Where(x => x.Category == "Parafuso").GroupBy(x => (x.BoltStandard, x.BoltDiameter, x.BoltLength, x.BoltGrade)).OrderBy(g => g.Key.BoltStandard)
				.ThenBy(g => g.Key.BoltDiameter)
				.ThenBy(g => g.Key.BoltLength)
				.ToList();
			int boltStart = r;
			foreach (IGrouping<(string BoltStandard, double BoltDiameter, double BoltLength, string BoltGrade), ElementRecord> boltGroup in boltGroups)
			{
				ws.Cell(r, 1).Value = boltGroup.Key.BoltStandard;
				ws.Cell(r, 2).Value = boltGroup.Key.BoltDiameter;
				ws.Cell(r, 3).Value = ToInch(boltGroup.Key.BoltDiameter);
				ws.Cell(r, 4).Value = boltGroup.Key.BoltLength;
				ws.Cell(r, 5).Value = ToInch(boltGroup.Key.BoltLength);
				ws.Cell(r, 6).Value = boltGroup.Key.BoltGrade;
				// Quantity sums BoltCount instead of counting records, because one record can
				// carry several bolts.
				ws.Cell(r, 7).Value = boltGroup.Sum(x => x.BoltCount);
				ApplyDataRow(ws, r, 7);
				r++;
			}
			WriteTotalRow(ws, r, boltStart, 7, new int[1] { 7 });
			r += 2;
			r = WriteSectionTitle(ws, r, "CHUMBADORES", XLColor.FromArgb(100, 60, 20), 9);
			r = WriteRowHeaders(ws, r, XLColor.FromArgb(160, 100, 50), "Nome da Peça", "Norma", "Diâm. (mm)", "Diâm. (pol)", "Compr. (mm)", "Compr. (pol)", "Nx", "Ny", "Qtd Total");
			// Anchors split into separate rows whenever any of the six key fields differ,
			// including the Nx/Ny layout counts.
			List<IGrouping<(string AnchorPartName, string BoltStandard, double BoltDiameter, double BoltLength, int AnchorNx, int AnchorNy), ElementRecord>> anchorGroups = allRows.Where(x => x.Category == "Chumbador").GroupBy(x => (x.AnchorPartName, x.BoltStandard, x.BoltDiameter, x.BoltLength, x.AnchorNx, x.AnchorNy)).OrderBy(g => g.Key.AnchorPartName)
				.ThenBy(g => g.Key.BoltDiameter)
				.ToList();
			int anchorStart = r;
			foreach (IGrouping<(string AnchorPartName, string BoltStandard, double BoltDiameter, double BoltLength, int AnchorNx, int AnchorNy), ElementRecord> anchorGroup in anchorGroups)
			{
				ws.Cell(r, 1).Value = anchorGroup.Key.AnchorPartName;
				ws.Cell(r, 2).Value = anchorGroup.Key.BoltStandard;
				ws.Cell(r, 3).Value = anchorGroup.Key.BoltDiameter;
				ws.Cell(r, 4).Value = ToInch(anchorGroup.Key.BoltDiameter);
				ws.Cell(r, 5).Value = anchorGroup.Key.BoltLength;
				ws.Cell(r, 6).Value = ToInch(anchorGroup.Key.BoltLength);
				ws.Cell(r, 7).Value = anchorGroup.Key.AnchorNx;
				ws.Cell(r, 8).Value = anchorGroup.Key.AnchorNy;
				ws.Cell(r, 9).Value = anchorGroup.Sum(x => x.BoltCount);
				ApplyDataRow(ws, r, 9);
				r++;
			}
			WriteTotalRow(ws, r, anchorStart, 9, new int[1] { 9 });
			r += 2;
			r = WriteSectionTitle(ws, r, "GRELHA", XLColor.FromArgb(20, 80, 60), 6);
			r = WriteRowHeaders(ws, r, XLColor.FromArgb(40, 130, 100), "Tamanho", "Classe", "Tipo", "Qtd", "Peso Total (kg)", "Área (m²)");
			List<IGrouping<(string GratingSize, string GratingClass, string GratingType), ElementRecord>> gratingGroups = allRows.Where(x => x.Category == "Grelha").GroupBy(x => (x.GratingSize, x.GratingClass, x.GratingType)).OrderBy(g => g.Key.GratingSize)
				.ThenBy(g => g.Key.GratingClass)
				.ToList();
			int gratingStart = r;
			foreach (IGrouping<(string GratingSize, string GratingClass, string GratingType), ElementRecord> gratingGroup in gratingGroups)
			{
				ws.Cell(r, 1).Value = gratingGroup.Key.GratingSize;
				ws.Cell(r, 2).Value = gratingGroup.Key.GratingClass;
				ws.Cell(r, 3).Value = gratingGroup.Key.GratingType;
				ws.Cell(r, 4).Value = gratingGroup.Count();
				// Grating weight uses WeightKg and area reuses PlateAreaM2. The total covers
				// quantity, weight and area.
				ws.Cell(r, 5).Value = Math.Round(gratingGroup.Sum(x => x.WeightKg), 2);
				ws.Cell(r, 6).Value = Math.Round(gratingGroup.Sum(x => x.PlateAreaM2), 3);
				ApplyDataRow(ws, r, 6);
				r++;
			}
			WriteTotalRow(ws, r, gratingStart, 6, new int[3] { 4, 5, 6 });
			ws.Columns().AdjustToContents();
			// Autofit runs first; column 1 is then held to at least 22 so the merged section
			// titles stay readable.
			ws.Column(1).Width = Math.Max(ws.Column(1).Width, 22.0);
		}

		private static void WritePositionSheet(XLWorkbook wb, List<ElementRecord> allRows)
		{
			// Three per-mark blocks are stacked: beams, plates and bolts. Each block returns the
			// row after its total, and the r++ leaves one blank row between blocks.
			IXLWorksheet ws = wb.Worksheets.Add("Por Posição");
			int r = 1;
			r = WritePositionBlock(ws, 1, "VIGAS — por Posição da Peça", XLColor.FromArgb(31, 73, 125), XLColor.SteelBlue, allRows.Where(x => x.Category == "Viga"));
			r++;
			r = WritePositionBlock(ws, r, "CHAPAS — por Posição da Peça", XLColor.FromArgb(68, 84, 106), XLColor.FromArgb(112, 128, 144), allRows.Where(x => x.Category == "Chapa"));
			r++;
			// The return value is not needed because this is the last block.
			WritePositionBlock(ws, r, "PARAFUSOS — por Posição da Peça", XLColor.FromArgb(123, 31, 31), XLColor.FromArgb(176, 58, 58), allRows.Where(x => x.Category == "Parafuso"));
			ws.Columns().AdjustToContents();
			ws.Column(2).Width = Math.Max(ws.Column(2).Width, 24.0);
		}

		private static int WritePositionBlock(IXLWorksheet ws, int r, string title, XLColor titleColor, XLColor headerColor, IEnumerable<ElementRecord> rows)
		{
			r = WriteSectionTitle(ws, r, title, titleColor, 10);
			r = WriteRowHeaders(ws, r, headerColor, "Pos. Peça", "Nome", "Material", "Qtd", "Peso c/ Proc. Total (kg)", "Peso Bruto Total (kg)", "Comp. Total (m)", "Área Pintura Total (m²)", "Subconjuntos");
			// Groups by SinglePartMark in numeric-then-text order via MarkSort.
			List<IGrouping<string, ElementRecord>> byMark = rows.GroupBy(x => x.SinglePartMark).OrderBy(g => MarkSort(g.Key))
				.ThenBy(g => g.Key)
				.ToList();
			int dataStart = r;
			foreach (IGrouping<string, ElementRecord> pg in byMark)
			{
				// Name and material come from the first record of the mark group only. Differing
				// values among its other records are not shown.
				ElementRecord first = pg.First();
				bool isBolt = first.Category == "Parafuso";
				// Lists the distinct non-blank main marks in sorted order, e.g. records with "B2",
				// "B1", "B2" and "" give "B1, B2".
				string mainMarks = string.Join(", ", from x in pg.Select(g => g.MainPartMark).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct()
					orderby x
					select x);
				ws.Cell(r, 1).Value = pg.Key;
				ws.Cell(r, 2).Value = first.ElementName;
				ws.Cell(r, 3).Value = first.Material;
				// Bolt marks count bolts via BoltCount, while other categories count records.
				ws.Cell(r, 4).Value = (isBolt ? pg.Sum(x => x.BoltCount) : pg.Count());
				ws.Cell(r, 5).Value = Math.Round(pg.Sum(x => x.WeightKg), 2);
				ws.Cell(r, 6).Value = Math.Round(pg.Sum(x => x.WeightKgGross), 2);
				ws.Cell(r, 7).Value = Math.Round(pg.Sum(x => x.LengthNet) / 1000.0, 3);
				ws.Cell(r, 8).Value = Math.Round(pg.Sum(x => x.PaintAreaM2), 3);
				ws.Cell(r, 9).Value = mainMarks;
				ApplyDataRow(ws, r, 9);
				r++;
			}
			// Column 9 holds text, so only columns 4–8 get SUM formulas.
			WriteTotalRow(ws, r, dataStart, 9, new int[5] { 4, 5, 6, 7, 8 });
			// Returns the row after the total row. When the block is empty, this is dataStart + 1,
			// because no total was written.
			return r + 1;
		}

		private static void WriteSubAssemblySheet(XLWorkbook wb, List<ElementRecord> allRows)
		{
			IXLWorksheet ws = wb.Worksheets.Add("Por Subconjunto");
			int r = 1;
			// Records with a blank MainPartMark are pooled under a placeholder key. The same
			// literal is tested below to switch to the "no sub-assembly" layout.
			List<IGrouping<string, ElementRecord>> subGroups = allRows.Where(x => x.Category == "Viga" || x.Category == "Chapa" || x.Category == "Parafuso" || x.Category == "Grelha").GroupBy(x => string.IsNullOrWhiteSpace(x.MainPartMark) ? "(sem subconjunto)" : x.MainPartMark).OrderBy(g => MarkSort(g.Key))
				.ThenBy(g => g.Key)
				.ToList();
			foreach (IGrouping<string, ElementRecord> mg in subGroups)
			{
				string key = mg.Key;
				bool noMainMark = key == "(sem subconjunto)";
				List<ElementRecord> mainRows = mg.ToList();
				// Number of identical assemblies is the count of records flagged IsMainPart, at
				// least 1. For example, three main parts under "A5" give 3, and the placeholder
				// group always uses 1.
				int assemblyCount = ((!noMainMark) ? Math.Max(1, mainRows.Count(x => x.IsMainPart)) : 1);
				// The description comes from the first main part's ModelRole. When it is empty,
				// the mark itself is shown.
				string ctxRole = noMainMark ? "" : (mainRows.FirstOrDefault(x => x.IsMainPart)?.ModelRole ?? "");
				List<IGrouping<string, ElementRecord>> posGroups = (from x in mainRows
					group x by x.SinglePartMark into g
					orderby MarkSort(g.Key), g.Key
					select g).ToList();
				// Weight of one assembly is each mark group's total weight divided by
				// assemblyCount, summed. For example, 300 kg of beams plus 30 kg of plates over 3
				// assemblies gives 100 + 10 = 110, and the total row shows 330.
				double singleAssemblyWeight = Math.Round(posGroups.Sum(pg2 => pg2.Sum(x => x.WeightKg) / assemblyCount), 2);
				double totalWeightMain = Math.Round(singleAssemblyWeight * assemblyCount, 2);
				ws.Range(r, 1, r, 7).Merge();
				ws.Cell(r, 1).Value = (noMainMark ? "SEM SUBCONJUNTO" : key);
				ws.Cell(r, 1).Style.Font.Bold = true;
				ws.Cell(r, 1).Style.Font.FontSize = 11.0;
				ws.Cell(r, 1).Style.Font.FontColor = XLColor.White;
				// The merged heading is grey for the placeholder group and dark blue for real
				// sub-assemblies.
				ws.Range(r, 1, r, 7).Style.Fill.BackgroundColor = (noMainMark ? XLColor.FromArgb(100, 100, 100) : XLColor.FromArgb(31, 73, 125));
				r++;
				r = WriteRowHeaders(ws, r, XLColor.FromArgb(68, 114, 196), "POS", "QTD", "DESCRICAO", "COMP. (mm)", "MATERIAL", "PESO UNIT. (kgf)", "PESO TOTAL (kgf)");
				// The bold summary row (mark, count, role, one-assembly and all-assembly weights)
				// is written only for real main marks.
				if (!noMainMark)
				{
					ws.Cell(r, 1).Value = key;
					ws.Cell(r, 2).Value = assemblyCount;
					ws.Cell(r, 3).Value = (string.IsNullOrWhiteSpace(ctxRole) ? key : ctxRole);
					ws.Cell(r, 4).Value = "";
					ws.Cell(r, 5).Value = "";
					ws.Cell(r, 6).Value = singleAssemblyWeight;
					ws.Cell(r, 7).Value = totalWeightMain;
					IXLRange r2 = ws.Range(r, 1, r, 7);
					r2.Style.Font.Bold = true;
					r2.Style.Fill.BackgroundColor = XLColor.FromArgb(189, 215, 238);
					r2.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
					r++;
				}
				// Child rows start after the summary row, so the one-assembly total below excludes
				// the summary weights.
				int childStart = r;
				foreach (IGrouping<string, ElementRecord> pg in posGroups)
				{
					ElementRecord first = pg.First();
					bool isBolt = first.Category == "Parafuso";
					bool isBeam = first.Category == "Viga";
					int groupTotalQty = (isBolt ? pg.Sum(x => x.BoltCount) : pg.Count());
					// Per-assembly quantity is the group total over assemblyCount, rounded with
					// Math.Round's default to-even rule and never below 1. For example, 7 bolts
					// over 3 assemblies gives 2.33 → 2, 5 over 2 gives 2.5 → 2, and 1 part over 3
					// gives 0.33 → 0 → 1.
					int qtyPerAssmebly = (int)Math.Max(1.0, Math.Round((double)groupTotalQty / assemblyCount));
					// Math.Max(1, …) keeps a bolt record with BoltCount 0 from dividing by zero;
					// its whole weight is then used.
					double unitWeight = Math.Round(isBolt ? (first.WeightKg / Math.Max(1, first.BoltCount)) : first.WeightKg, 3);
					// Uses the first record's weight as the unit weight for every part in the mark
					// group; a bolt record weighs its whole pattern, so its unit is one bolt's share.
					// This row is then summed into "TOTAL EM UM CONJUNTO".
					double totalWeight = Math.Round(unitWeight * qtyPerAssmebly, 2);
					// Length is shown only for beams, as whole millimetres in text, e.g. 2349.6
					// becomes "2350". Other categories leave the cell empty.
					string lengthMm = ((!isBeam) ? "" : Math.Round(first.LengthNet, 0).ToString("0"));
					ws.Cell(r, 1).Value = first.SinglePartMark;
					ws.Cell(r, 2).Value = qtyPerAssmebly;
					ws.Cell(r, 3).Value = first.ElementName;
					ws.Cell(r, 4).Value = lengthMm;
					ws.Cell(r, 5).Value = first.Material;
					ws.Cell(r, 6).Value = unitWeight;
					ws.Cell(r, 7).Value = totalWeight;
					ApplyDataRow(ws, r, 7);
					r++;
				}
				WriteTotalRow(ws, r, childStart, 7, new int[1] { 7 }, "TOTAL EM UM CONJUNTO");
				r += 2;
			}
			// With no groups, nothing else was written, so the message takes cell A1 of an
			// otherwise empty sheet.
			if (subGroups.Count == 0)
			{
				ws.Cell(1, 1).Value = "Nenhum elemento com subconjunto.";
			}
			ws.Columns().AdjustToContents();
			ws.Column(1).Width = Math.Max(ws.Column(1).Width, 10.0);
			ws.Column(3).Width = Math.Max(ws.Column(3).Width, 24.0);
		}

		/// <summary>
		/// Writes a white bold title merged and filled across colSpan columns, and returns the next
		/// row.
		/// </summary>
		private static int WriteSectionTitle(IXLWorksheet ws, int row, string title, XLColor color, int colSpan = 5)
		{
			IXLCell c = ws.Cell(row, 1);
			c.Value = title;
			c.Style.Font.Bold = true;
			c.Style.Font.FontSize = 12.0;
			c.Style.Font.FontColor = XLColor.White;
			ws.Range(row, 1, row, colSpan).Merge();
			ws.Range(row, 1, row, colSpan).Style.Fill.BackgroundColor = color;
			return row + 1;
		}

		/// <summary>
		/// Writes one header per column starting at column 1, in argument order, and returns the
		/// next row.
		/// </summary>
		private static int WriteRowHeaders(IXLWorksheet ws, int row, XLColor color, params string[] headers)
		{
			for (int i = 0; i < headers.Length; i++)
			{
				IXLCell c = ws.Cell(row, i + 1);
				c.Value = headers[i];
				c.Style.Font.Bold = true;
				c.Style.Fill.BackgroundColor = color;
				c.Style.Font.FontColor = XLColor.White;
				c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
				c.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
			}
			return row + 1;
		}

		/// <summary>
		/// Adds a hairline under the row and shades it when the sheet row number is even. Shading
		/// follows absolute row parity, so the stripe phase depends on where a section starts.
		/// </summary>
		private static void ApplyDataRow(IXLWorksheet ws, int row, int colCount)
		{
			IXLRange range = ws.Range(row, 1, row, colCount);
			range.Style.Border.BottomBorder = XLBorderStyleValues.Hair;
			if (row % 2 == 0)
			{
				range.Style.Fill.BackgroundColor = XLColor.FromArgb(235, 243, 252);
			}
		}

		/// <summary>
		/// Does nothing when the section had no data rows (row &lt;= dataStart). Otherwise each
		/// listed column gets a live formula over dataStart..row-1; for example, dataStart 3, row 7
		/// and column 4 give =SUM(D3:D6).
		/// </summary>
		private static void WriteTotalRow(IXLWorksheet ws, int row, int dataStart, int colCount, int[] sumCols, string label = "TOTAL")
		{
			if (row <= dataStart)
			{
				return;
			}
			ws.Cell(row, 1).Value = label;
			ws.Cell(row, 1).Style.Font.Bold = true;
			foreach (int col in sumCols)
			{
				string colLetter = ColumnLetter(col);
				ws.Cell(row, col).FormulaA1 = $"=SUM({colLetter}{dataStart}:{colLetter}{row - 1})";
				ws.Cell(row, col).Style.Font.Bold = true;
			}
			IXLRange totalRange = ws.Range(row, 1, row, colCount);
			totalRange.Style.Fill.BackgroundColor = XLColor.FromArgb(217, 225, 242);
			totalRange.Style.Border.TopBorder = XLBorderStyleValues.Medium;
			totalRange.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
		}

		/// <summary>
		/// Converts a 1-based column number to letters in bijective base 26. Decrementing before
		/// each digit makes 26 map to "Z" rather than "A@". For example, 28 → 27 gives 'B', 27 / 26
		/// = 1 → 0 gives 'A', so the result is "AB".
		/// </summary>
		private static string ColumnLetter(int col)
		{
			string s = "";
			while (col > 0)
			{
				col--;
				char c = (char)(65 + col % 26);
				s = c + s;
				col /= 26;
			}
			return s;
		}

		private static void WriteElementsSheet(XLWorkbook wb, List<ElementRecord> rows, List<ColumnMeta> metas)
		{
			// Row 1 holds the catalog headers, and each record fills one row from row 2 in the
			// given order, with no grouping or totals.
			IXLWorksheet ws = wb.AddWorksheet("Lista Bruta");
			for (int h = 0; h < metas.Count; h++)
			{
				IXLCell c = ws.Cell(1, h + 1);
				c.Value = metas[h].Header;
				c.Style.Font.Bold = true;
				c.Style.Fill.BackgroundColor = XLColor.SteelBlue;
				c.Style.Font.FontColor = XLColor.White;
				c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
			}
			Type type = typeof(ElementRecord);
			// Property lookups are resolved once per column. A catalog name with no matching
			// public instance property gives null, and its cells become empty strings.
			List<System.Reflection.PropertyInfo> props = metas.Select(m => type.GetProperty(m.PropertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)).ToList();
			int r = 2;
			foreach (ElementRecord rec in rows)
			{
				for (int i = 0; i < props.Count; i++)
				{
					object v = props[i]?.GetValue(rec);
					IXLCell cell = ws.Cell(r, i + 1);
					// Doubles and ints are stored as numbers so Excel can calculate with them. Any
					// other value, such as strings, bools or enums, is written as its ToString
					// text, and null becomes "".
					if (v is double d)
					{
						cell.Value = d;
					}
					else if (v is int n)
					{
						cell.Value = n;
					}
					else
					{
						cell.Value = v?.ToString() ?? "";
					}
				}
				// Unlike ApplyDataRow, this shades the entire sheet row on even rows, starting
				// with the first data row.
				if (r % 2 == 0)
				{
					ws.Row(r).Style.Fill.BackgroundColor = XLColor.FromArgb(235, 243, 252);
				}
				r++;
			}
			ws.Columns().AdjustToContents();
			// Math.Max keeps the bordered range valid when there are no records, so it then covers
			// just the header row.
			IXLRange tableRange = ws.Range(1, 1, Math.Max(r - 1, 1), metas.Count);
			tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
			tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
		}
	}
}
