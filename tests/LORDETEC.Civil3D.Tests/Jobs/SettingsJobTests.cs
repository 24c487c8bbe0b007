using System;
using System.IO;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Managers;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    public class SettingsJobTests
    {
        [Fact]
        public void GradingSettingsSavedFromThePanelReadBackWhenItOpensAgain()
        {
            // GRADINGSETTINGS opens the web panel "settings/grading" (WebView2). Behind it, a save writes the panel's
            // JSON as "<panel path>.json" in the panel's own folder under the web view's user data (ViewModelBase.OnSave)
            // and the panel reads the same file when it loads (GlobalSettingsViewModel).
            string panel = "settings/grading"; // ModalManager.Settings.Path + "/grading" (ModalManager holds a WPF field)
            string userData = Path.Combine(Path.GetTempPath(), "lordetec-userdata-" + Guid.NewGuid().ToString("N"));
            string saveDirectory = Path.Combine(userData, DocumentManager.BundleFolder, DocumentManager.UserDataFolderName, panel);
            const string settings = "{\"minSlope\":\"1%\",\"frontSetback\":\"3\"}";
            try
            {
                Assert.Null(JsonServices<string>.ReadJsonFromUserFolder(panel + ".json", saveDirectory));
                JsonServices<string>.WriteJsonToUserFolder(panel + ".json", settings, saveDirectory);
                Assert.Equal(settings, JsonServices<string>.ReadJsonFromUserFolder(panel + ".json", saveDirectory));
            }
            finally
            {
                if (Directory.Exists(userData)) Directory.Delete(userData, true);
            }
        }
    }
}
