namespace LORDETEC.Civil3D.Common.Types;

/// <summary>
/// Enum to decide which unit type to process for LengthWithUnit.
/// </summary>
public enum LengthUnitType
{
    /// <summary>
    /// Numbering starts at 1 and is explicit, so a zero (default) value matches no unit.
    /// </summary>
    Scientific = 1,

    Decimal = 2,

    Engineering = 3,

    Architectural = 4,

    Fractional = 5

}
