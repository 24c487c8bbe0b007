// Stand-in for Autodesk.Civil.DatabaseServices.BaselineFeatureLines (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices
{
    public sealed class BaselineFeatureLines
    {
        internal BaselineFeatureLines() { }

        public FeatureLineCollectionMap FeatureLineCollectionMap { get; } = new FeatureLineCollectionMap();
    }
}
