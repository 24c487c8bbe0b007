/*
 * Checks LayerIsolationManager on a drawing with three added layers. Isolating must leave on only
 * the named layers, and a second isolation must switch to the new names. Unisolating must restore
 * each layer's on or off state from before the first isolation and clear IsIsolated. Each call
 * runs through JobDrawing.Command, and states are read back by LayersOn.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class LayerIsolationJobTests
    {
        /// <summary>
        /// Maps every layer name, including 0, to whether it is on, read in its own transaction
        /// after each command.
        /// </summary>
        private static Dictionary<string, bool> LayersOn(JobDrawing drawing)
        {
            using (var tr = drawing.Database.TransactionManager.StartTransaction())
            {
                var table = (LayerTable)tr.GetObject(drawing.Database.LayerTableId, OpenMode.ForRead);
                var on = table.Cast<ObjectId>().Select(id => (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead))
                    .ToDictionary(layer => layer.Name, layer => !layer.IsOff);
                tr.Commit();
                return on;
            }
        }

        [Fact]
        public void IsolatingKeepsOnlyTheNamedLayersOnAndUnisolatingBringsBackTheViewBeforeTheFirstIsolation()
        {
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                var table = (LayerTable)tr.GetObject(ms.Database.LayerTableId, OpenMode.ForWrite);
                // NOTES starts off, so unisolating must restore it as off rather than turning
                // every layer on.
                foreach (var (name, off) in new[] { ("LOT", false), ("ROAD", false), ("NOTES", true) })
                {
                    var layer = new LayerTableRecord { Name = name, IsOff = off };
                    table.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                }
            }))
            {
                // Names are matched ignoring case and blanks; a second isolation keeps the view saved by the first.
                drawing.Command(() => LayerIsolationManager.IsolateLayers(drawing.Document, new[] { " lot", "", "LOT" }));
                Assert.True(LayerIsolationManager.IsIsolated(drawing.Document));
                var isolated = LayersOn(drawing);
                Assert.True(isolated["LOT"]);
                Assert.False(isolated["ROAD"]);
                // Layer 0 was not named, so isolation turns it off too.
                Assert.False(isolated["0"]);
                drawing.Command(() => LayerIsolationManager.IsolateLayers(drawing.Document, new[] { "road" }));
                // The second isolation turns LOT off, yet the state restored below is still the
                // one saved before the first call.
                Assert.False(LayersOn(drawing)["LOT"]);
                Assert.True(LayersOn(drawing)["ROAD"]);

                drawing.Command(() => LayerIsolationManager.UnisolateLayer(drawing.Document));

                var restored = LayersOn(drawing);
                Assert.True(restored["LOT"]);
                Assert.True(restored["ROAD"]);
                Assert.True(restored["0"]);
                // NOTES was off before isolation and must stay off afterwards.
                Assert.False(restored["NOTES"]);
                Assert.False(LayerIsolationManager.IsIsolated(drawing.Document));
            }
        }
    }
}
