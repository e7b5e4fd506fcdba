/*
 * Tests IfcStepWriter's value formatting (Str for strings, Real and Tuple3 for numbers) and two
 * settings stores: IfcRoleMapping and IfcExportPrefs with its named presets. Each settings test
 * runs inside a SettingsFilesAside scope for the file it touches, and checks a save/load round
 * trip within that scope.
 */
using System.Globalization;
using RalviLia.Models;
using RalviLia.Services.Ifc;
using Xunit;

namespace RalviLia.Tests;

/// <summary>IfcStepWriter's value formatting and the IFC settings saved under %APPDATA%\RalviLia.</summary>
public class IfcSettingsTests
{
    /// <summary>
    /// Apostrophes and backslashes are doubled. Non-ASCII or control characters become \X2\ with
    /// four hex digits, a character beyond 16 bits becomes \X4\ with eight, each run closed by
    /// \X0\, and null is written as "$".
    /// </summary>
    [Theory]
    [InlineData("it's a\\b", @"'it''s a\\b'")]
    [InlineData("a\nb😀", @"'a\X2\000A\X0\b\X4\0001F600\X0\'")]
    [InlineData(null, "$")]
    public void Str_QuotesAndEscapes(string? value, string expected) => Assert.Equal(expected, IfcStepWriter.Str(value));

    /// <summary>
    /// Whole numbers keep a trailing ".", small and large magnitudes use an "E" exponent, and NaN
    /// becomes "0.".
    /// </summary>
    [Theory]
    [InlineData(100.0, "100.")]
    [InlineData(1.5, "1.5")]
    [InlineData(1e-5, "1.0E-5")]
    [InlineData(2.5e20, "2.5E20")]
    [InlineData(double.NaN, "0.")]
    public void Real_IsStepFormInAnyCulture(double value, string expected)
    {
        var culture = CultureInfo.CurrentCulture;
        // pt-BR uses a comma as decimal separator, so matching the expected text shows that the
        // output ignores the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        try
        {
            Assert.Equal(expected, IfcStepWriter.Real(value));
            Assert.Equal($"({expected},{expected},0.)", IfcStepWriter.Tuple3(value, value, 0));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void RoleMapping_DefaultsWithoutFile_SavesAndLoadsBack()
    {
        using var _ = new SettingsFilesAside(IfcRoleMapping.ConfigPath);
        var m = IfcRoleMapping.Load();
        Assert.Equal(("IFCBEAM", "BEAM"), (m.GetIfcTypeForRole("beam"), m.GetPredefinedTypeForRole("beam")));
        Assert.Equal(("IFCCOLUMN", "COLUMN"), (m.GetIfcTypeForRole("Column"), m.GetPredefinedTypeForRole("Column")));
        // An empty role falls back to IFCMEMBER, and "Brace", which is in neither list, gets the
        // MEMBER predefined type.
        Assert.Equal(("IFCMEMBER", "MEMBER"), (m.GetIfcTypeForRole(""), m.GetPredefinedTypeForRole("Brace")));

        m.BeamRoles.Remove("Beam");
        // The role text contains " = " and spaces, to check that it survives saving and loading as
        // written.
        m.ColumnRoles.Add("Poste = principal");
        m.Save();
        var back = IfcRoleMapping.Load();
        Assert.Equal(m.BeamRoles, back.BeamRoles);
        Assert.Equal(m.ColumnRoles, back.ColumnRoles);
        // Once "Beam" is removed from BeamRoles, the role falls back to IFCMEMBER.
        Assert.Equal("IFCMEMBER", back.GetIfcTypeForRole("Beam"));
        // Role lookup ignores case: the lowercase form finds the column role that was saved
        // capitalised.
        Assert.Equal("IFCCOLUMN", back.GetIfcTypeForRole("poste = principal"));
    }

    [Fact]
    public void ExportPrefs_NullUntilSaved_PrefsAndPresetsRoundTrip()
    {
        using var _ = new SettingsFilesAside(IfcExportPrefs.PrefsPath);
        // Inside this scope no prefs file exists, so Load returns null rather than defaults.
        Assert.Null(IfcExportPrefs.Load());

        var mapping = IfcPropertyMapping.Default();
        mapping.Enabled[IfcPropertyMapping.Key("RalviLiaData", "Cwa")] = true;
        mapping.PropNames[IfcPropertyMapping.Key("RalviLiaData", "Material")] = "Aço=grau";
        var prefs = new IfcExportPrefs
        {
            Version = IfcVersion.IFC2X3, Scope = IfcScope.Selection, GroupByAssembly = true,
            FilterNegativeComposite = false, FilterNegativeGeneral = true, IncludeRealGeometry = false,
            IncludeColors = false, CoordinateUnit = IfcCoordinateUnit.Millimeter, PropertyMappingJson = mapping.ToJson(),
        };
        prefs.Categories["ChkBeams"] = false;
        prefs.Categories["ChkPlates"] = true;
        prefs.Save();

        // The preset name contains a slash, quotes and non-ASCII letters, which ListPresets must
        // still give back unchanged.
        const string preset = "Cliente A/B: \"aço\"";
        bool hadPresetDir = Directory.Exists(IfcExportPrefs.PresetDir);
        try
        {
            prefs.Version = IfcVersion.IFC4;
            prefs.SaveAsPreset(preset);
            // Saving twice under one name must leave a single entry in the list.
            prefs.SaveAsPreset(preset);        // same name replaces
            Assert.Single(IfcExportPrefs.ListPresets(), n => n == preset);
            Assert.Equal(IfcVersion.IFC4, IfcExportPrefs.LoadPreset(preset)!.Version);
            IfcExportPrefs.DeletePreset(preset);
            Assert.DoesNotContain(preset, IfcExportPrefs.ListPresets());
            Assert.Null(IfcExportPrefs.LoadPreset(preset));
        }
        finally
        {
            IfcExportPrefs.DeletePreset(preset);
            // The preset folder is removed only if this test created it.
            if (!hadPresetDir && Directory.Exists(IfcExportPrefs.PresetDir)) Directory.Delete(IfcExportPrefs.PresetDir);
        }

        // Version was set to IFC4 only after Save, so the saved prefs are expected to keep the
        // version saved earlier; saving presets must not touch them.
        var back = IfcExportPrefs.Load()!;
        Assert.Equal((IfcVersion.IFC2x3, IfcScope.Selection, true, false, true, false, false, IfcCoordinateUnit.Millimeter),
            (back.Version, back.Scope, back.GroupByAssembly, back.FilterNegativeComposite, back.FilterNegativeGeneral,
             back.IncludeRealGeometry, back.IncludeColors, back.CoordinateUnit));
        Assert.Equal(prefs.Categories, back.Categories);
        var m = IfcPropertyMapping.FromJson(back.PropertyMappingJson!)!;
        Assert.True(m.IsEnabled("RalviLiaData", "Cwa"));
        Assert.False(m.IsEnabled("RalviLiaData", "Cwp"));
        Assert.Equal("Aço=grau", m.GetPropName("RalviLiaData", "Material"));
        // "Cwp" was never enabled and "Profile" was never renamed, so these read back as the
        // defaults from IfcPropertyMapping.Default().
        Assert.Equal("Perfil", m.GetPropName("RalviLiaData", "Profile"));
    }
}
