/*
 * Length unit for IFC coordinates: meters or millimeters.
 */
namespace RalviLia.Models
{
    public enum IfcCoordinateUnit
    {
        Meter,
        Millimeter
    }
}
