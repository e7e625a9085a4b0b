/*
 * Gives each mark shape a fixed numeric code; no member takes 4.
 */
namespace MibeTec
{
    public enum MarkShapeType
    {
        Circle = 1,
        Rectangle = 2,
        Triangle = 3,
        Rhombus = 5,
        Cross = 6,
    }
}
