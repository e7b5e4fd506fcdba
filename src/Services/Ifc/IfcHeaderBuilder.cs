using RalviLia.Models;

namespace RalviLia.Services.Ifc;

/// <summary>Builds the IFC-SPF file header (ISO-10303 header section).</summary>
internal static class IfcHeaderBuilder
{
    /// <summary>Build the complete file header section.</summary>
    public static string Build(IfcExportOptions options)
    {
        // Any version other than IFC4 falls back to IFC2X3.
        string schema = options.Version == IfcVersion.IFC4 ? "IFC4" : "IFC2X3";
        // Local time with no offset, used in FILE_NAME. The invariant culture keeps ':' as the time
        // separator whatever the machine's culture.
        string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // A missing author name is replaced with a fixed default, and a missing organization
        // becomes an empty string.
        string author = IfcStepWriter.Str(string.IsNullOrEmpty(options.AuthorName) ? "RalviLia User" : options.AuthorName);
        string org = IfcStepWriter.Str(string.IsNullOrEmpty(options.Organization) ? "" : options.Organization);

        return "HEADER;\n" +
            "FILE_DESCRIPTION(('ViewDefinition [CoordinationView]'),'2;1');\n" +
            $"FILE_NAME('RalviLia Export','{now}',({author}),({org}),'RalviLia IFC Exporter','RalviLia','');\n" +
            "FILE_SCHEMA(('" + schema + "'));\n" +
            "ENDSEC;\n";
    }
}
