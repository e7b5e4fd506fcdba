/*
 * Keeps the wizard's checked types, checked columns and two negative-filter flags between sessions
 * as XML in config.xml under the user's application-data folder. Load reads the file back, Save
 * overwrites it and Reset deletes it, and each of them swallows exceptions.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace RalviLia.Services;

/// <summary>
/// Persiste as configurações do wizard entre sessões em
/// %APPDATA%\RalviLia\config.xml
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[XmlRoot("WizardConfig")]
public class WizardConfig
{
    /// <summary>
    /// Being static, this path is not written by XmlSerializer; only the public instance properties
    /// reach the XML.
    /// </summary>
    private static readonly string ConfigDir  =
        Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.ApplicationData), "RalviLia");
    private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.xml");

    [XmlArray("CheckedTypes")]
    [XmlArrayItem("Type")]
    public List<string> CheckedTypes { get; set; } = new();

    [XmlArray("CheckedColumns")]
    [XmlArrayItem("Column")]
    public List<string> CheckedColumns { get; set; } = new();

    public bool FilterNegativeComposite { get; set; }
    public bool FilterNegativeGeneral { get; set; }

    // ── Helpers ───────────────────────────────────────────

    public static bool HasSavedConfig => File.Exists(ConfigPath);

    /// <summary>
    /// Returns null both when no file exists and when reading or deserializing fails, so a caller
    /// cannot tell a missing config from a corrupt one.
    /// </summary>
    public static WizardConfig? Load()
    {
        if (!File.Exists(ConfigPath)) return null;
        try
        {
            var xs = new XmlSerializer(typeof(WizardConfig));
            // DTD processing prohibited — prevents XXE attacks.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit
            };
            // FileShare.Read lets other readers open the file during the read but keeps writers
            // out.
            using var fs = new FileStream(ConfigPath, FileMode.Open,
                                          FileAccess.Read, FileShare.Read);
            using var reader = System.Xml.XmlReader.Create(fs, readerSettings);
            return xs.Deserialize(reader) as WizardConfig;
        }
        catch { return null; }
    }

    public void Save()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so the first save needs
            // no separate check.
            Directory.CreateDirectory(ConfigDir);
            var xs = new XmlSerializer(typeof(WizardConfig));
            // FileShare.None: exclusive write lock — prevents another process
            // from reading a partially-written config between Create and final flush.
            using var fs = new FileStream(ConfigPath, FileMode.Create,
                                          FileAccess.Write, FileShare.None);
            xs.Serialize(fs, this);
        }
        catch { /* silencioso — config não é crítico */ }
    }

    public static void Reset()
    {
        // After deletion, HasSavedConfig is false and Load returns null until the next Save.
        try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); }
        catch { }
    }
}
