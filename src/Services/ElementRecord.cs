/*
 * Holds the values extracted for one element as a flat set of settable properties with no logic of
 * its own. Every string starts as an empty string, both lists start empty, the three colour
 * channels start at 0.5, and the other numbers and the flag start at zero or false. A new record
 * can therefore be read without null checks until a caller assigns null. The bolt, anchor and
 * grating groups all sit on this one type, and nothing here ties a group to Category or Type or
 * clears fields that don't apply.
 */
using System;
using System.Collections.Generic;

namespace RalviLia.Services
{
    /// <summary>
    /// Structured data for a single extracted element.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true, Feature = "renaming")]
    public class ElementRecord
    {
        /// <summary>
        /// The setters do no checks, so a caller can still store null or any text in place of the
        /// empty-string default.
        /// </summary>
        public string Category { get; set; } = "";
        public string Handle { get; set; } = "";
        public string Type { get; set; } = "";
        public string Layer { get; set; } = "";
        public string AsTypeName { get; set; } = "";
        public string PureRole { get; set; } = "";
        public string ElementName { get; set; } = "";
        public string Denotation { get; set; } = "";
        public string ModelRole { get; set; } = "";
        public string Assembly { get; set; } = "";
        public string ItemNumber { get; set; } = "";
        public string Material { get; set; } = "";
        public string Coating { get; set; } = "";
        public string SinglePartMark { get; set; } = "";
        public string MainPartMark { get; set; } = "";
        public string PreliminaryPartMark { get; set; } = "";
        /// <summary>
        /// Nothing in the class keeps IsMainPart in step with MainPartHandle, since each is set on
        /// its own.
        /// </summary>
        public bool IsMainPart { get; set; }
        public string MainPartHandle { get; set; } = "";
        /// <summary>
        /// Unset numbers stay 0, so a record cannot show a missing length or weight apart from a
        /// real zero.
        /// </summary>
        public double LengthNet { get; set; }
        public double WeightKg { get; set; }
        public double WeightKgGross { get; set; }
        public double WeightPerMeter { get; set; }
        public string DrawingNumber { get; set; } = "";
        public string DrawingFileName { get; set; } = "";
        public string DrawingType { get; set; } = "";
        /// <summary>
        /// The new() initializers give each record its own lists, so adding to one record's list
        /// leaves other records unchanged unless a caller assigns the same list to both.
        /// </summary>
        public List<string> SpDrawingNumbers { get; set; } = new();
        public List<string> MpDrawingNumbers { get; set; } = new();
        public string IfcType { get; set; } = "";
        public string Profile { get; set; } = "";
        public double ExtraValue { get; set; }
        public double Thickness { get; set; }
        public double Width { get; set; }
        public double LengthFull { get; set; }

        // Bolt fields
        public double BoltDiameter { get; set; }
        public double BoltLength { get; set; }
        /// <summary>
        /// Counts are int while sizes such as BoltDiameter and BoltLength are double, so fractional
        /// sizes are kept but counts are whole.
        /// </summary>
        public int BoltCount { get; set; }
        public string BoltStandard { get; set; } = "";
        public string BoltGrade { get; set; } = "";
        public string BoltAssembly { get; set; } = "";

        // Anchor fields
        public int AnchorNx { get; set; }
        /// <summary>
        /// AnchorNx and AnchorNy are stored separately, and the class derives no total from them.
        /// </summary>
        public int AnchorNy { get; set; }
        public double AnchorLength { get; set; }
        public double AnchorHeight { get; set; }
        public double AnchorThreadLength { get; set; }
        public string AnchorPartName { get; set; } = "";
        public string AnchorType { get; set; } = "";

        // Grating fields
        public string GratingSize { get; set; } = "";
        public string GratingClass { get; set; } = "";
        public string GratingType { get; set; } = "";
        /// <summary>
        /// The spacing values are doubles defaulting to 0, while the other grating fields are free
        /// text.
        /// </summary>
        public double GratingBearingBarSpacing { get; set; }
        public double GratingCrossBarSpacing { get; set; }
        public string GratingCrossBar { get; set; } = "";

        // Assembly location
        public string AssemblyLocation { get; set; } = "";

        // Color RGB
        public double ColorR { get; set; } = 0.5;
        /// <summary>
        /// ColorG and ColorB share ColorR's 0.5 default, so an element whose colour is never set
        /// gets equal channels, which is a neutral grey.
        /// </summary>
        public double ColorG { get; set; } = 0.5;
        public double ColorB { get; set; } = 0.5;

        // AutoCAD ObjectID
        public string AsObjectId { get; set; } = "";

        // AWP stamp fields
        public string Cwa { get; set; } = "";
        /// <summary>
        /// The AWP data is held in separate named properties rather than a collection, so code that
        /// copies them has to name each of the thirteen.
        /// </summary>
        public string Cwp { get; set; } = "";
        public string Iwp { get; set; } = "";
        public string AwpInfo1 { get; set; } = "";
        public string AwpInfo2 { get; set; } = "";
        public string AwpInfo3 { get; set; } = "";
        public string AwpInfo4 { get; set; } = "";
        public string AwpInfo5 { get; set; } = "";
        public string AwpInfo6 { get; set; } = "";
        public string AwpInfo7 { get; set; } = "";
        public string AwpInfo8 { get; set; } = "";
        public string AwpInfo9 { get; set; } = "";
        public string AwpInfo10 { get; set; } = "";

        // Paint area and plate area (m²)
        public double PaintAreaM2 { get; set; }
        public double PlateAreaM2 { get; set; }

        // User attributes 1–10
        public string UserAttr01 { get; set; } = "";
        /// <summary>
        /// The user attributes use two-digit suffixes from 01 to 10, which is ten fields.
        /// </summary>
        public string UserAttr02 { get; set; } = "";
        public string UserAttr03 { get; set; } = "";
        public string UserAttr04 { get; set; } = "";
        public string UserAttr05 { get; set; } = "";
        public string UserAttr06 { get; set; } = "";
        public string UserAttr07 { get; set; } = "";
        public string UserAttr08 { get; set; } = "";
        public string UserAttr09 { get; set; } = "";
        public string UserAttr10 { get; set; } = "";

        // Additional text fields
        public string ExtraText0 { get; set; } = "";
        /// <summary>
        /// The extra text fields are numbered 0 through 10, which is eleven fields, one more than
        /// the user attributes.
        /// </summary>
        public string ExtraText1 { get; set; } = "";
        public string ExtraText2 { get; set; } = "";
        public string ExtraText3 { get; set; } = "";
        public string ExtraText4 { get; set; } = "";
        public string ExtraText5 { get; set; } = "";
        public string ExtraText6 { get; set; } = "";
        public string ExtraText7 { get; set; } = "";
        public string ExtraText8 { get; set; } = "";
        public string ExtraText9 { get; set; } = "";
        public string ExtraText10 { get; set; } = "";
    }
}
