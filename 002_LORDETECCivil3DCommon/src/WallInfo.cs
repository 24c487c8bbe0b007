/*
 * A mutable data holder for one wall of a lot. It pairs top and bottom elevations taken from JSON
 * with computed ones, and has no behaviour of its own.
 */
namespace LORDETEC.Civil3D.Common;

internal class WallInfo
{
    public double LotId { get; set; }
    public string Type { get; set; }
    public string Location { get; set; }
    public bool Required { get; set; }
    public double Height { get; set; }
    public double JsonTopWall { get; set; }
    public double JsonBottomWall { get; set; }
    public double ComputedTOW { get; set; }
    public double ComputedBOW { get; set; }
    public bool IsStep { get; set; }
    /// <summary>
    /// The list starts empty, so it stays non-null unless a caller assigns null.
    /// </summary>
    public List<(double, double, double, string)> Points { get; set; } = new List<(double, double, double, string)>();
}
