using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace RalviLia.Services;

/// <summary>
/// Persiste as escolhas da janela de listas (BomListWindow) entre sessões em
/// %APPDATA%\RalviLia\bom-list-config.xml. As marcações das folhas não são guardadas.
/// </summary>
[Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
[XmlRoot("BomListConfig")]
public class BomListConfig
{
    private static readonly string ConfigDir =
        Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.ApplicationData), "RalviLia");
    private static readonly string ConfigPath = Path.Combine(ConfigDir, "bom-list-config.xml");

    /// <summary>"Model", "Selection" ou "Drawing".</summary>
    public string Scope { get; set; } = "Model";
    /// <summary>0 = Listas gerais, 1 = Lista de desenhos.</summary>
    public int TabIndex { get; set; }

    // Índices dos combos de template (posição em BomAggregator.TemplatesFor).
    public int CmbGeral { get; set; }
    public int CmbChapas { get; set; }
    public int CmbParafusos { get; set; }
    public int CmbChumbadores { get; set; }
    public int CmbPerfis { get; set; }

    /// <summary>"Pecas" ou "Conjuntos".</summary>
    public string DrawList { get; set; } = "Pecas";
    public int DrawListDescIndex { get; set; }
    public string? SheetFilter { get; set; }

    /// <summary>null quando nada foi salvo ou o arquivo não pode ser lido.</summary>
    public static BomListConfig? Load()
    {
        if (!File.Exists(ConfigPath)) return null;
        try
        {
            var xs = new XmlSerializer(typeof(BomListConfig));
            // DTD proibido, como em WizardConfig.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit
            };
            using var fs = new FileStream(ConfigPath, FileMode.Open,
                                          FileAccess.Read, FileShare.Read);
            using var reader = XmlReader.Create(fs, readerSettings);
            return xs.Deserialize(reader) as BomListConfig;
        }
        catch { return null; }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            var xs = new XmlSerializer(typeof(BomListConfig));
            using var fs = new FileStream(ConfigPath, FileMode.Create,
                                          FileAccess.Write, FileShare.None);
            xs.Serialize(fs, this);
        }
        catch { /* silencioso — config não é crítico */ }
    }
}
