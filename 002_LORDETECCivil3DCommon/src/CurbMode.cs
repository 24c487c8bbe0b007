/// <summary>
/// Names three curb modes, valued zero to two in declared order.
/// </summary>
internal enum CurbMode
{
    Entities,
    LegacyPoints,
    RoadBoundarySegments
}
