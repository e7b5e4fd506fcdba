using System.Collections.Generic;
using System.Linq;

namespace RalviLia.Services.Ifc;

/// <summary>
/// Creates IfcElementAssembly entities grouping parent beams with their fasteners/bolts/bulonetes.
/// Uses IfcRelAggregates to link parent → children.
/// </summary>
internal class IfcAssemblyBuilder
{
    public List<int> LooseFixadoresIds { get; } = new();

    private readonly IfcStepWriter _w;
    private readonly int _ownerHistoryId;
    private readonly int _storeyId;

    public IfcAssemblyBuilder(IfcStepWriter writer, int ownerHistoryId, int storeyId)
    {
        _w = writer;
        _ownerHistoryId = ownerHistoryId;
        _storeyId = storeyId;
    }

    /// <summary>
    /// Builds IfcElementAssembly entities for each unique MainPartHandle group.
    /// Returns ALL created/valid assembly entity IDs.
    /// </summary>
    public List<int> BuildAssemblies(
        List<ElementRecord> records,
        Dictionary<string, int> handleToIfcId,
        List<int> elementIds)
    {
        var allAssemblyIds = new List<int>();

        // Group records by MainPartHandle (group ID)
        var groups = records
            .Where(r => !string.IsNullOrEmpty(r.MainPartHandle) && !string.IsNullOrEmpty(r.Handle))
            .GroupBy(r => r.MainPartHandle)
            .ToList();

        // Track which handles were absorbed into assemblies
        var assemblyMemberIds = new HashSet<int>();

        foreach (var group in groups)
        {
            var memberIfcIds = new List<int>();
            foreach (var rec in group)
            {
                if (handleToIfcId.TryGetValue(rec.Handle, out int ifcId))
                {
                    memberIfcIds.Add(ifcId);
                    assemblyMemberIds.Add(ifcId);
                }
            }

            // Groups whose records were never mapped to IFC entities produce nothing and are not
            // reported as loose fasteners.
            if (memberIfcIds.Count == 0) continue;

            // If group has exactly 1 member and it is a fastener, do NOT create an assembly.
            // This leaves standalone fastener entities free to be referenced elsewhere.
            if (memberIfcIds.Count == 1)
            {
                // With one mapped member, group.First() is assumed to be that member; if the group
                // had unmapped records the first record may not be the mapped one.
                var member = group.First();
                if (member.Category == "Parafuso" || member.Category == "Chumbador")
                {
                    // Single fasteners stay directly contained and are listed here for the caller
                    // instead of getting a one-element assembly.
                    LooseFixadoresIds.Add(memberIfcIds[0]);
                    continue;
                }
            }

            // Use parent (IsMainPart) as identity, fallback to first member
            var parent = group.FirstOrDefault(r => r.IsMainPart) ?? group.First();

            // Assembly Mark: parent's mark or parent profile
            string assemblyMark = parent.MainPartMark;
            // Mark falls back from main-part mark to single-part mark to the handle, so the
            // assembly always has a non-empty name when the parent has a handle.
            if (string.IsNullOrEmpty(assemblyMark))
                assemblyMark = parent.SinglePartMark;
            if (string.IsNullOrEmpty(assemblyMark))
                assemblyMark = parent.Handle;

            // Assembly GlobalId
            string asmGid = IfcStepWriter.Str(IfcStepWriter.GlobalIdFromHandle("ASSEMBLY_" + group.Key));

            // Assembly Name/Description
            string name = parent.ElementName ?? "";
            // Weight sums every record in the group, including ones not mapped to IFC; for
            // example, 120.0 and 3.46 kg gives "Beam | 123.5 kg".
            double totalWeight = group.Sum(r => r.WeightKg);
            string desc = !string.IsNullOrEmpty(name)
                ? $"{name} | {totalWeight:F1} kg"
                : $"{totalWeight:F1} kg";

            // Create IfcElementAssembly
            int asmId = _w.NextId();
            _w.AddEntity(asmId, "IFCELEMENTASSEMBLY",
                $"{asmGid},{IfcStepWriter.Ref(_ownerHistoryId)}," +
                $"{IfcStepWriter.Str(assemblyMark)}," +
                $"{IfcStepWriter.Str(desc)}," +
                $"$,$,$," +
                $"{IfcStepWriter.Str(assemblyMark)}," +
                $"{IfcStepWriter.Enum("NOTDEFINED")}," +
                $"{IfcStepWriter.Enum("NOTDEFINED")}");   // PredefinedType: IfcElementAssemblyTypeEnum

            // IfcRelAggregates: assembly → members
            int aggregatesId = _w.NextId();
            _w.AddEntity(aggregatesId, "IFCRELAGGREGATES",
                $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())}," +
                $"{IfcStepWriter.Ref(_ownerHistoryId)},{"$"},{"$"}," +
                $"{IfcStepWriter.Ref(asmId)}," +
                $"{IfcStepWriter.RefList(memberIfcIds)}");

            allAssemblyIds.Add(asmId);
        }

        // Remove members of assemblies from direct containment;
        // the assembly will be contained instead.
        elementIds.RemoveAll(id => assemblyMemberIds.Contains(id));

        // Add assembly IDs to element list for containment
        elementIds.AddRange(allAssemblyIds);

        // The returned list matches what was appended to elementIds.
        return allAssemblyIds;
    }
}
