/*
 * Defines the fixed table of columns for the element list. Each ColumnMeta row pairs a property
 * name with a header key, a boolean flag, a group key and one of the category arrays declared
 * above it. Those arrays are static readonly fields placed before All, because static field
 * initializers run in textual order: if All were moved above them, its rows would receive null
 * instead of the arrays. Rows are written in group order, so entries with the same group key sit
 * next to each other.
 */
using System;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace RalviLia.Services
{
    /// <summary>Catálogo mestre das colunas da lista de elementos: propriedade,
    /// chave do cabeçalho, se aparece no seletor de colunas, grupo e as
    /// categorias de peça em que a coluna se aplica.</summary>
    public static class ColumnCatalog
    {
        // Categorias canônicas.
        private static readonly string[] All5 = { "Viga", "Chapa", "Parafuso", "Chumbador", "Grelha", "Concreto", "Concreto - Laje", "Concreto - Parede", "Concreto - Fundação", "Madeira", "Peça Especial", "Outros" };
        /// <summary>
        /// Structural is All5 without the two fastener categories, "Parafuso" and "Chumbador",
        /// which leaves ten entries. The material, coating, weight and paint-area columns use this
        /// array, so those columns never apply to the two fastener categories. A category added to
        /// All5 must also be added here if these columns should apply to it.
        /// </summary>
        private static readonly string[] Structural = { "Viga", "Chapa", "Grelha", "Concreto", "Concreto - Laje", "Concreto - Parede", "Concreto - Fundação", "Madeira", "Peça Especial", "Outros" };
        /// <summary>
        /// "Chumbador" is in this array and also in AnchorOnly, so that category receives both the
        /// bolt group and the anchor group of columns.
        /// </summary>
        private static readonly string[] Fasteners = { "Parafuso", "Chumbador" };
        /// <summary>
        /// "Viga" is also in Structural and All5, so a beam row shows the general, material and
        /// physical columns in addition to profile, net length and weight per meter.
        /// </summary>
        private static readonly string[] BeamOnly = { "Viga" };
        /// <summary>
        /// "Grelha" is here and also in GrateOnly and Structural, so a grating row gets the
        /// thickness, width and plate-area columns on top of its six grating columns.
        /// </summary>
        private static readonly string[] PlateGrate = { "Chapa", "Grelha" };
        private static readonly string[] AnchorOnly = { "Chumbador" };
        /// <summary>
        /// Each row is handed the array instance itself, so one array is shared by many rows.
        /// static readonly prevents reassigning the field but does not prevent writing to its
        /// elements.
        /// </summary>
        private static readonly string[] GrateOnly = { "Grelha" };

        /// <summary>
        /// The table holds 57 rows. 27 use All5 (general, note, position, drawing, AWP and the ten
        /// user attributes), 5 use Structural, 3 BeamOnly, 3 PlateGrate, 6 GrateOnly, 6 Fasteners
        /// and 7 AnchorOnly. Property names are plain strings, so renaming a property elsewhere
        /// does not update them. The DrawingNumber, DrawingType and DrawingFileName rows name the
        /// same properties that EnrichWithDrawingData assigns.
        /// </summary>
        public static readonly ColumnMeta[] All =
        {
            new ColumnMeta("Handle",            "Col_Handle",            false, "ColGroup_General",    All5),
            new ColumnMeta("Category",          "Col_Category",          true,  "ColGroup_General",    All5),
            new ColumnMeta("Type",              "Col_Type",              false, "ColGroup_General",    All5),
            new ColumnMeta("Layer",             "Col_Layer",             true,  "ColGroup_General",    All5),
            new ColumnMeta("ElementName",       "Col_ElementName",       true,  "ColGroup_Note",       All5),
            new ColumnMeta("ModelRole",         "Col_ModelRole",         true,  "ColGroup_Note",       All5),
            new ColumnMeta("Assembly",          "Col_Assembly",          true,  "ColGroup_Note",       All5),
            new ColumnMeta("ItemNumber",        "Col_ItemNumber",        false, "ColGroup_Note",       All5),
            new ColumnMeta("Material",          "Col_Material",          true,  "ColGroup_Material",   Structural),
            new ColumnMeta("Coating",           "Col_Coating",           true,  "ColGroup_Material",   Structural),
            new ColumnMeta("WeightKgGross",     "Col_WeightKgGross",     true,  "ColGroup_Physical",   Structural),
            new ColumnMeta("WeightKg",          "Col_WeightKg",          true,  "ColGroup_Physical",   Structural),
            new ColumnMeta("PaintAreaM2",       "Col_PaintAreaM2",       true,  "ColGroup_Physical",   Structural),
            new ColumnMeta("SinglePartMark",    "Col_SinglePartMark",    true,  "ColGroup_Position",   All5),
            new ColumnMeta("MainPartMark",      "Col_MainPartMark",      true,  "ColGroup_Position",   All5),
            new ColumnMeta("PreliminaryPartMark","Col_PreliminaryPartMark",false,"ColGroup_Position", All5),
            new ColumnMeta("DrawingNumber",     "Col_DrawingNumber",     false, "ColGroup_Drawing",    All5),
            new ColumnMeta("DrawingType",       "Col_DrawingType",       false, "ColGroup_Drawing",    All5),
            new ColumnMeta("DrawingFileName",   "Col_DrawingFileName",   false, "ColGroup_Drawing",    All5),
            new ColumnMeta("Cwa",               "Col_Cwa",               true,  "ColGroup_Awp",        All5),
            new ColumnMeta("Cwp",               "Col_Cwp",               true,  "ColGroup_Awp",        All5),
            new ColumnMeta("Iwp",               "Col_Iwp",               true,  "ColGroup_Awp",        All5),
            new ColumnMeta("UserAttr01",        "Col_UserAttr01",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("UserAttr02",        "Col_UserAttr02",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("UserAttr03",        "Col_UserAttr03",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("UserAttr04",        "Col_UserAttr04",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("UserAttr05",        "Col_UserAttr05",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("UserAttr06",        "Col_UserAttr06",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("UserAttr07",        "Col_UserAttr07",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("UserAttr08",        "Col_UserAttr08",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("UserAttr09",        "Col_UserAttr09",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("UserAttr10",        "Col_UserAttr10",        false, "ColGroup_UserAttrs",  All5),
            new ColumnMeta("Profile",           "Col_Profile",           true,  "ColGroup_Beams",      BeamOnly),
            new ColumnMeta("LengthNet",         "Col_LengthNet",         true,  "ColGroup_Beams",      BeamOnly),
            new ColumnMeta("WeightPerMeter",    "Col_WeightPerMeter",    false, "ColGroup_Beams",      BeamOnly),
            new ColumnMeta("Thickness",         "Col_Thickness",         true,  "ColGroup_Plates",     PlateGrate),
            new ColumnMeta("Width",             "Col_Width",             true,  "ColGroup_Plates",     PlateGrate),
            new ColumnMeta("PlateAreaM2",       "Col_PlateAreaM2",       true,  "ColGroup_Plates",     PlateGrate),
            new ColumnMeta("GratingSize",       "Col_GratingSize",       true,  "ColGroup_Grating",    GrateOnly),
            new ColumnMeta("GratingClass",      "Col_GratingClass",      true,  "ColGroup_Grating",    GrateOnly),
            new ColumnMeta("GratingType",       "Col_GratingType",       true,  "ColGroup_Grating",    GrateOnly),
            new ColumnMeta("GratingCrossBar",   "Col_GratingCrossBar",   false, "ColGroup_Grating",    GrateOnly),
            new ColumnMeta("GratingBearingBarSpacing","Col_GratingBearingBarSpacing",false,"ColGroup_Grating", GrateOnly),
            new ColumnMeta("GratingCrossBarSpacing","Col_GratingCrossBarSpacing",false,"ColGroup_Grating",GrateOnly),
            new ColumnMeta("BoltStandard",      "Col_BoltStandard",      true,  "ColGroup_Bolts",      Fasteners),
            new ColumnMeta("BoltDiameter",      "Col_BoltDiameter",      true,  "ColGroup_Bolts",      Fasteners),
            new ColumnMeta("BoltLength",        "Col_BoltLength",        true,  "ColGroup_Bolts",      Fasteners),
            new ColumnMeta("BoltCount",         "Col_BoltCount",         true,  "ColGroup_Bolts",      Fasteners),
            new ColumnMeta("BoltGrade",         "Col_BoltGrade",         true,  "ColGroup_Bolts",      Fasteners),
            new ColumnMeta("BoltAssembly",      "Col_BoltAssembly",      false, "ColGroup_Bolts",      Fasteners),
            new ColumnMeta("AnchorPartName",    "Col_AnchorPartName",    true,  "ColGroup_Anchors",    AnchorOnly),
            new ColumnMeta("AnchorType",        "Col_AnchorType",        true,  "ColGroup_Anchors",    AnchorOnly),
            new ColumnMeta("AnchorNx",          "Col_AnchorNx",          true,  "ColGroup_Anchors",    AnchorOnly),
            new ColumnMeta("AnchorNy",          "Col_AnchorNy",          true,  "ColGroup_Anchors",    AnchorOnly),
            new ColumnMeta("AnchorLength",      "Col_AnchorLength",      true,  "ColGroup_Anchors",    AnchorOnly),
            new ColumnMeta("AnchorHeight",      "Col_AnchorHeight",      true,  "ColGroup_Anchors",    AnchorOnly),
            new ColumnMeta("AnchorThreadLength","Col_AnchorThreadLength",false,"ColGroup_Anchors",    AnchorOnly),
        };
    }
}
