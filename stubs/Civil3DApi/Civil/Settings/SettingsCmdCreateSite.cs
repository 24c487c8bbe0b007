// Stand-in for Autodesk.Civil.Settings.SettingsCmdCreateSite (the host's API), written for this project.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.Settings
{
    // The create-site command's defaults; the feature line style list is in priority order (empty at first).
    public sealed class SettingsCmdCreateSite : SettingsBase
    {
        public SettingsCmdFeatureLine FeatureLine { get; } = new SettingsCmdFeatureLine();

        public sealed class SettingsCmdFeatureLine
        {
            public Property<ObjectIdCollection> FeatureLineStyle { get; } = new Property<ObjectIdCollection>(new ObjectIdCollection());
        }
    }
}
