using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.MVVM.Models;
using Newtonsoft.Json;
using Xunit;

namespace LORDETEC.Civil3D.Tests.ViewModels
{
    public class WizardPayloadTests
    {
        [Fact]
        public void TheWizardsSavedPayloadKeepsTheSubmitModeContentHashAndLayersThePageSent()
        {
            // WizardViewModel.OnSave (its WebView2 overrides keep the type from loading here) reads the page's payload
            // with these settings and stores what comes back as the pending payload it serves to the page again.
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new ObjectConverter());
            string sent = "{\"Layers\":{\"lot_line\":[\"C-LOT\"]},\"SubmitMode\":\"update\",\"ContentHash\":\"abc123\"}";

            var next = JsonConvert.DeserializeObject<LayerConfiguration>(sent, settings);

            Assert.Equal("update", next.SubmitMode);
            Assert.Equal("abc123", next.ContentHash);
            Assert.Equal(new[] { "C-LOT" }, next.Layers["lot_line"]);
        }
    }
}
