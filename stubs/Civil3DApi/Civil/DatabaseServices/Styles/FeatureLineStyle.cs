// Stand-in for Autodesk.Civil.DatabaseServices.Styles.FeatureLineStyle (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class FeatureLineStyle : StyleBase
    {
        public FeatureLineStyle() { }
    }
}
