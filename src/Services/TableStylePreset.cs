/*
 * Keeps the colors, layer name and drawing flags for generated tables, and round-trips them
 * through a small key=value text file. Default builds the baseline preset. Save writes every
 * property as one line under the roaming application-data folder. Load starts from Default and
 * replaces each value that is present and parses, keeping the default for missing or malformed
 * keys. Save and Load both swallow all exceptions, so a broken or unwritable file never stops the
 * caller, and a failed Load returns defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RalviLia.Services
{
    /// <summary>
    /// Preset de estilo das tabelas geradas: cores (RGB 0-255) de título, cabeçalho,
    /// totalizador e bordas, e o nome da layer onde as tabelas são desenhadas.
    /// Persistido em %APPDATA%\RalviLia\table-style.txt — o valor atualizado fica
    /// disponível ao próximo uso da ferramenta mesmo após reiniciar o AutoCAD.
    /// </summary>
    public sealed class TableStylePreset
    {
        /// <summary>
        /// Each color is stored as "r,g,b" in the preset file; an instance made with new instead of
        /// Default() starts every color at (0,0,0).
        /// </summary>
        public (byte r, byte g, byte b) TitleBg    { get; set; }
        public (byte r, byte g, byte b) TitleFg    { get; set; }
        public (byte r, byte g, byte b) HeaderBg   { get; set; }
        public (byte r, byte g, byte b) HeaderFg   { get; set; }
        public (byte r, byte g, byte b) TotalBg    { get; set; }
        public (byte r, byte g, byte b) TotalFg    { get; set; }
        public (byte r, byte g, byte b) BorderColor { get; set; }
        public (byte r, byte g, byte b) DataFg      { get; set; }  // cor dos valores/marcas celulares (✓, ✗, —)
        /// <summary>
        /// This is the same value Default() sets, so a new instance and a default preset share the
        /// layer name.
        /// </summary>
        public string  LayerName   { get; set; } = "RalviLia_Tables";
        /// <summary>
        /// These four flags are written as "True"/"False" and read back with bool.TryParse; a
        /// missing or unreadable value loads as false.
        /// </summary>
        public bool    TitleBgEnabled { get; set; }
        public bool    HeaderBgEnabled { get; set; }
        public bool    TotalBgEnabled  { get; set; }
        public bool    HorizontalLinesOnly { get; set; }

        /// <summary>Palette de cores nomeadas oferecida pelo picker de cor.</summary>
        public static readonly (string Name, byte R, byte G, byte B)[] Palette = new[]
        {
            ("Branco",         (byte)255, (byte)255, (byte)255),
            ("Preto",          (byte)0,   (byte)0,   (byte)0),
            ("Cinza claro",    (byte)220, (byte)220, (byte)220),
            ("Cinza médio",    (byte)160, (byte)160, (byte)160),
            ("Cinza escuro",   (byte)80,  (byte)80,  (byte)80),
            ("Vermelho",       (byte)220, (byte)20,  (byte)60),
            ("Laranja",        (byte)240, (byte)120, (byte)20),
            ("Amarelo",        (byte)255, (byte)220, (byte)0),
            ("Verde claro",    (byte)150, (byte)220, (byte)150),
            ("Verde",          (byte)0,   (byte)150, (byte)60),
            ("Azul claro",     (byte)150, (byte)200, (byte)240),
            ("Azul",           (byte)30,  (byte)100, (byte)200),
            ("Ciano",          (byte)0,   (byte)200, (byte)220),
            ("Magenta",        (byte)200, (byte)60,  (byte)180),
        };

        /// <summary>
        /// Returns a new instance on each call, so callers can change it freely. TitleBg matches
        /// the palette's "Ciano" entry and HeaderBg its "Cinza claro", and all three background
        /// flags start off.
        /// </summary>
        public static TableStylePreset Default()
        {
            return new TableStylePreset
            {
                TitleBg    = ((byte)0,   (byte)200, (byte)220),
                TitleFg    = ((byte)0,   (byte)0,   (byte)0),
                HeaderBg   = ((byte)220, (byte)220, (byte)220),
                HeaderFg   = ((byte)0,   (byte)0,   (byte)0),
                TotalBg    = ((byte)255, (byte)240, (byte)0),
                TotalFg    = ((byte)0,   (byte)0,   (byte)0),
                BorderColor = ((byte)0,   (byte)0,   (byte)0),
                DataFg      = ((byte)0,   (byte)0,   (byte)0),
                LayerName   = "RalviLia_Tables",
                TitleBgEnabled  = false,
                HeaderBgEnabled = false,
                TotalBgEnabled  = false,
                HorizontalLinesOnly = false,
            };
        }

        /// <summary>
        /// The path is computed on every access, as &lt;AppData&gt;\RalviLia\table-style.txt, and
        /// both Save and Load use it.
        /// </summary>
        public static string PresetPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RalviLia", "table-style.txt");

        public void Save()
        {
            try
            {
                // Creates the RalviLia folder the first time the preset is saved. Any I/O error is
                // swallowed, so a failed save keeps the previous file.
                string? dir = Path.GetDirectoryName(PresetPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Line order does not matter to Load, which indexes by key; a saved line looks
                // like "TitleBg=0,200,220".
                var sb = new StringBuilder();
                sb.AppendLine($"TitleBg={TitleBg.r},{TitleBg.g},{TitleBg.b}");
                sb.AppendLine($"TitleFg={TitleFg.r},{TitleFg.g},{TitleFg.b}");
                sb.AppendLine($"HeaderBg={HeaderBg.r},{HeaderBg.g},{HeaderBg.b}");
                sb.AppendLine($"HeaderFg={HeaderFg.r},{HeaderFg.g},{HeaderFg.b}");
                sb.AppendLine($"TotalBg={TotalBg.r},{TotalBg.g},{TotalBg.b}");
                sb.AppendLine($"TotalFg={TotalFg.r},{TotalFg.g},{TotalFg.b}");
                sb.AppendLine($"BorderColor={BorderColor.r},{BorderColor.g},{BorderColor.b}");
                sb.AppendLine($"DataFg={DataFg.r},{DataFg.g},{DataFg.b}");
                sb.AppendLine($"LayerName={LayerName}");
                sb.AppendLine($"TitleBgEnabled={TitleBgEnabled}");
                sb.AppendLine($"HeaderBgEnabled={HeaderBgEnabled}");
                sb.AppendLine($"TotalBgEnabled={TotalBgEnabled}");
                sb.AppendLine($"HorizontalLinesOnly={HorizontalLinesOnly}");
                // Replaces the whole file each time, so an older file's extra lines are not kept.
                File.WriteAllText(PresetPath, sb.ToString());
            }
            catch { }
        }

        public static TableStylePreset Load()
        {
            // Starting from Default means any key absent from the file keeps its default value.
            TableStylePreset p = Default();
            try
            {
                // A missing file returns defaults without creating one; only Save writes the file.
                if (!File.Exists(PresetPath)) return p;
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in File.ReadAllLines(PresetPath))
                {
                    // Splits at the first '=', so a value may itself contain '='. Lines with no
                    // '=' or with an empty key (eq of 0) are skipped, and a repeated key keeps its
                    // last value, matched case-insensitively.
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    dict[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }

                (byte r, byte g, byte b) Parse(string key, (byte r, byte g, byte b) def)
                {
                    if (!dict.TryGetValue(key, out string? v)) return def;
                    // Needs exactly three comma-separated parts, each a byte. "10, 20, 30" parses
                    // because TryParse allows surrounding spaces, but "0,200,256" or "0,200" falls
                    // back to the default for that key only.
                    var parts = v.Split(',');
                    if (parts.Length != 3) return def;
                    if (!byte.TryParse(parts[0], out byte r)) return def;
                    if (!byte.TryParse(parts[1], out byte g)) return def;
                    if (!byte.TryParse(parts[2], out byte b)) return def;
                    return (r, g, b);
                }

                bool ParseBool(string key, bool def)
                {
                    if (!dict.TryGetValue(key, out string? v)) return def;
                    return bool.TryParse(v, out bool b) ? b : def;
                }

                p.TitleBg  = Parse("TitleBg",  p.TitleBg);
                p.TitleFg  = Parse("TitleFg",  p.TitleFg);
                p.HeaderBg = Parse("HeaderBg", p.HeaderBg);
                p.HeaderFg = Parse("HeaderFg", p.HeaderFg);
                p.TotalBg  = Parse("TotalBg",  p.TotalBg);
                p.TotalFg  = Parse("TotalFg",  p.TotalFg);
                p.BorderColor = Parse("BorderColor", p.BorderColor);
                p.DataFg      = Parse("DataFg", p.DataFg);
                // A blank layer name keeps the default "RalviLia_Tables".
                if (dict.TryGetValue("LayerName", out string? layer) && !string.IsNullOrWhiteSpace(layer))
                    p.LayerName = layer;

                // The fallback of false matches Default, so a missing flag loads the same as in a
                // fresh preset.
                p.TitleBgEnabled  = ParseBool("TitleBgEnabled",  false);
                p.HeaderBgEnabled = ParseBool("HeaderBgEnabled", false);
                p.TotalBgEnabled  = ParseBool("TotalBgEnabled",  false);
                p.HorizontalLinesOnly = ParseBool("HorizontalLinesOnly", false);
            }
            catch { return Default(); }
            // Reached only when no exception occurred; any failure while reading or parsing
            // returns a fresh Default() instead, dropping values already applied to p.
            return p;
        }
    }
}
