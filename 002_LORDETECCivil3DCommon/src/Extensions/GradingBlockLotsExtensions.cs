/*
 * Builds a one-line text summary of how many elements each of the eleven lot categories on a
 * GradingBlockLots holds, suitable for logging.
 */
using LORDETEC.Civil3D.Common.Dtos;

namespace LORDETEC.Civil3D.Common.Extensions;

public static class GradingBlockLotsExtensions
{
    /// <summary>
    /// A null lots returns "null". A null category counts as 0, so missing and empty lists look the
    /// same, for example "curb: 0, lot_line: 3, ...".
    /// </summary>
    public static string GetElementCounts(this GradingBlockLots lots)
    {
        if (lots == null) return "null";
        return $"curb: {lots.Curb?.Count ?? 0}, " +
            $"lot_line: {lots.LotLine?.Count ?? 0}, " +
            $"right_of_way: {lots.RightOfWay?.Count ?? 0}, " +
            $"edge_of_pavement: {lots.EdgeOfPavement?.Count ?? 0}, " +
            $"pond_top_of_bank: {lots.PondTopOfBank?.Count ?? 0}, " +
            $"basin: {lots.Basin?.Count ?? 0}, " +
            $"sidewalk: {lots.Sidewalk?.Count ?? 0}, " +
            $"property_line: {lots.PropertyLine?.Count ?? 0}, " +
            $"limit_of_grade: {lots.LimitOfGrade?.Count ?? 0}, " +
            $"limit_of_exclusion: {lots.LimitOfExclusion?.Count ?? 0}, " +
            $"wetland_buffer: {lots.WetlandBuffer?.Count ?? 0}";
    }
}
