namespace LORDETEC.Civil3D.Common.Handlers
{
    /// <summary>
    /// The step that erases the grading feature lines of the lot lines; it adds nothing to the
    /// shared handler contract.
    /// </summary>
    public interface IDeleteFeatureLinesHandler : IFeatureLineHandler
    {
    }
}
