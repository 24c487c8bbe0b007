// Stand-in for Autodesk.Civil.DatabaseServices.Styles.MarkerStyle (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    // The symbol drawn at a labelled point.
    public class MarkerStyle : StyleBase
    {
        public MarkerStyle() { }
    }
}
