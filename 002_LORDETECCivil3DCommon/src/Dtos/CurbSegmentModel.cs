namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// One road boundary (curb) segment of a lot. It has the shape of a setback segment: a start
    /// and an end node, the arc data when it is an arc, and its layer.
    /// </summary>
    public class CurbSegmentModel : SetbackSegmentModel
    {
    }
}
