// Stand-in for Autodesk.Civil.DatabaseServices.Styles.FeatureLineStyle (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    // The line's display in the plan and model views.
    public class FeatureLineStyle : StyleBase
    {
        public FeatureLineStyle() { }

        public DisplayStyle GetFeatureLineDisplayStylePlan() => new DisplayStyle(this, "plan.FeatureLine");
        public DisplayStyle GetFeatureLineDisplayStyleModel() => new DisplayStyle(this, "model.FeatureLine");
    }
}
