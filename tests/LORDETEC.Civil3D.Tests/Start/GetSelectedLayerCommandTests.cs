/*
 * Drives layer picking and boundary validation in the shared plug-in host. The first test sets the
 * command's static pending pick context, runs two GETSELECTEDLAYER commands through
 * PluginHost.Run, and reads its console output and event list. The second opens the example
 * drawing, resolves entities from hexadecimal handles, and checks PropertyLineLayerValidator's
 * verdicts on single picks and whole layers.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Services;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Tests.Start {
    [Collection(PluginHost.Collection)]
    public class GetSelectedLayerCommandTests {
        [Fact]
        public void APickEndsTheCommandAndAMissedPickCancelsItBothClearingThePickContext() {
            // The pick is broadcast on the progress server, which Mono's HttpListener can't upgrade to a WebSocket;
            // here the command is seen through its prompt, its end and the pick context it clears.
            GetSelectedLayerCommand.PendingLayerType = "lot_lines";
            GetSelectedLayerCommand.PendingLayerIndex = 2;
            // The script answers the first prompt with "100" and cancels the second, which yields
            // one normal end and one cancellation.
            List<string> events = PluginHost.Run("GETSELECTEDLAYER\n100\nGETSELECTEDLAYER\n*Cancel*\n", out string output);

            Assert.Contains("Select an entity to get its layer: 100", output);
            // The event right after the first "command-will-start" must be "command-ended", while
            // the event after the last one must be "command-cancelled".
            int first = events.IndexOf("command-will-start");
            Assert.Equal("command-ended", events[first + 1]);
            Assert.Equal("command-cancelled", events[events.LastIndexOf("command-will-start") + 1]);
            Assert.Null(GetSelectedLayerCommand.PendingLayerType);
            Assert.Null(GetSelectedLayerCommand.PendingLayerIndex);
        }

        [Fact]
        public void ABoundaryMustBeAClosedElevatedFeatureLineInTheWizardSite() {
            var document = CoreApplication.DocumentManager.Open(PluginHost.ExampleDrawing);
            try {
                // The handle is read as hexadecimal, so "110" is 0x110 = 272; passing false means
                // a missing handle is not created.
                ObjectId Id(string handle) => document.Database.GetObjectId(false, new Handle(System.Convert.ToInt64(handle, 16)), 0);

                var closedFeatureLine = PropertyLineLayerValidator.ValidateSelectedEntity(document, Id("110"), "pond_top_of_bank", "Lots");
                Assert.True(closedFeatureLine.IsValid, closedFeatureLine.Message);
                Assert.Equal(1, closedFeatureLine.BoundaryEntityCount);
                Assert.Equal(6, closedFeatureLine.TotalVertexCount);
                // The same closed feature line fails only because the site name differs, and a
                // null site is passed where no site check is wanted.
                Assert.Equal(PropertyLineFailureCodes.SiteMismatch,
                    PropertyLineLayerValidator.ValidateSelectedEntity(document, Id("110"), "pond_top_of_bank", "Other site").FailureCode);
                Assert.Equal(PropertyLineFailureCodes.OpenBoundaryFeatureLine,
                    PropertyLineLayerValidator.ValidateSelectedEntity(document, Id("112"), "pond_top_of_bank", null).FailureCode);
                // A closed polyline (lot 100) is no boundary for a pond, a limit of grade or an exclusion.
                var closedPolyline = PropertyLineLayerValidator.ValidateSelectedEntity(document, Id("100"), "pond_top_of_bank", null);
                Assert.False(closedPolyline.IsValid);
                Assert.True(closedPolyline.NativeClosed);
                Assert.Equal(PropertyLineFailureCodes.NotFeatureLine, closedPolyline.FailureCode);

                // The lot-line layer holds two closed lots, an open polyline and a line: the first lot fails it.
                var layer = PropertyLineLayerValidator.ValidateLayerForDropdownSelection(document, "C-LL", "limit_of_grade", null);
                Assert.False(layer.IsValid);
                Assert.Equal(4, layer.BoundaryEntityCount);
                Assert.Equal(PropertyLineFailureCodes.NotFeatureLine, layer.FailureCode);
                Assert.Equal(PropertyLineFailureCodes.InvalidBoundaryEntityCount,
                    PropertyLineLayerValidator.ValidateLayerForDropdownSelection(document, "NO-SUCH-LAYER", "pond_top_of_bank", null).FailureCode);
            }
            finally {
                // The document is closed in finally so a failed assert does not leave it open in
                // the shared host.
                CoreApplication.DocumentManager.Close(document);
            }
        }
    }
}
