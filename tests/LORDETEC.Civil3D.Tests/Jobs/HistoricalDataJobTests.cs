/*
 * Tests that GeometryHistoricalDataProcessor, given the ids SelectAll returns from a JobDrawing
 * and a map from drawing layer to chosen names, groups curves under each chosen name. Through the
 * callback handed to ProcessGeometryHistoricalData, it also has JsonServices write those groups to
 * a file. Each test builds its drawing in the JobDrawing callback, then opens its own transaction
 * on that database around the processor's work and commits it. Written files are parsed with
 * Json.NET to check the LotBlockElements groups, node positions, elevations and Metadata units;
 * they go in the temp folder under a fresh GUID name and are deleted in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Types;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    /// <summary>
    /// Joins the Jobs collection so these tests never run alongside other tests that open drawings
    /// in the same host.
    /// </summary>
    [Collection("Jobs")]
    public class HistoricalDataJobTests
    {
        [Fact]
        public void ExtractHistoricalDataWritesTheSelectedLayersEdgesToTheFile()
        {
            // EXTRACTHISTORICALDATA's work past its layer dialog (WPF): the processor groups what SelectAll gives by
            // the chosen layers, and its callback writes the edges to the file as the extractor does. A lot line inside
            // a block, (0,0)-(10,0) in the block, inserted at (100,50).
            string lotLine = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                // Z runs from 100 at the start to 101 at the end, so the file must carry both
                // elevations, not just one for the whole edge.
                lotLine = JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 100), new Point3d(30, 0, 101)), "C-LL");
                // C-RW is missing from the layer map below, so this line must appear in no group.
                JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(0, 40, 0)), "C-RW");
                // The LOT definition goes into the block table and the transaction before its own
                // line is appended to it.
                var blocks = (BlockTable)tr.GetObject(ms.Database.BlockTableId, OpenMode.ForWrite);
                var lot = new BlockTableRecord { Name = "LOT" };
                blocks.Add(lot);
                tr.AddNewlyCreatedDBObject(lot, true);
                JobDrawing.Add(tr, lot, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), "C-LL");
                // Inserted on layer 0 through Add's default; its inner line is on C-LL, and the
                // assertions below expect that line in lot_lines with the insert's offset applied.
                JobDrawing.Add(tr, ms, new BlockReference(new Point3d(100, 50, 0), lot.ObjectId));
            }))
            {
                // A fresh GUID in the name keeps runs apart; the path is split into file name and
                // folder below because JsonServices takes them as separate arguments.
                string path = Path.Combine(Path.GetTempPath(), "lordetec-historical-" + Guid.NewGuid().ToString("N") + ".json");
                // Keys are drawing layer names; the first argument of each LayerModel is the group
                // name the edges are filed under, here lot_lines.
                var layers = new Dictionary<string, List<LayerModel>> { ["C-LL"] = new List<LayerModel> { new LayerModel("lot_lines", "C-LL") } };
                try
                {
                    using (var tr = drawing.Database.TransactionManager.StartTransaction())
                    {
                        // SelectAll returns the two model-space lines and the block reference; the
                        // line inside LOT is not among these ids, so reaching it depends on the
                        // reference.
                        var ids = drawing.Document.Editor.SelectAll().Value.GetObjectIds();
                        var processor = new GeometryHistoricalDataProcessor(drawing.Document, layers, null, ids);
                        // With this map and these ids CanExtract must be true; the last test shows
                        // an empty map giving false.
                        Assert.True(processor.CanExtract);
                        // The lambda reads processor.Edges only when invoked, and the file checked
                        // below holds grouped edges, so the processor calls it once the groups are
                        // filled.
                        processor.ProcessGeometryHistoricalData(() => new JsonServices<Dictionary<string, List<SimplifiedEdgeWrapperBase>>>(
                            drawing.Document.Editor, Path.GetFileName(path), Path.GetDirectoryName(path), processor.Edges,
                            new GradingFeatureLineData(), JsonServiceProcessType.Serialize).Execute());
                        tr.Commit();
                    }

                    // LotBlockElements holds one array per group name.
                    var written = JObject.Parse(File.ReadAllText(path));
                    var elements = (JObject)written["LotBlockElements"];
                    // Only lot_lines is a key, so the C-RW line formed no group of its own.
                    Assert.Equal(new[] { "lot_lines" }, ((IDictionary<string, JToken>)elements).Keys);
                    // Add returned the handle as a string, and the JSON stores Handle the same
                    // way, so the model-space lot line is found by direct comparison.
                    var edge = Assert.Single(elements["lot_lines"], e => (string)e["Handle"] == lotLine);
                    Assert.Equal("C-LL", (string)edge["LayerName"]);
                    // Start elevation is the start Z (100); the end carries X=30, Y=0 and
                    // elevation 101.
                    Assert.Equal(100, (double)edge["StartNode"]["Elevation"]);
                    Assert.Equal(new[] { 30.0, 0, 101 }, new[] { (double)edge["EndNode"]["Position"]["X"], (double)edge["EndNode"]["Position"]["Y"], (double)edge["EndNode"]["Elevation"] });
                    // The block's line is written where the insert puts it.
                    var inBlock = Assert.Single(elements["lot_lines"], e => (string)e["Handle"] != lotLine);
                    // Block-space (0,0)-(10,0) moved by the insert at (100,50) gives
                    // (100,50)-(110,50); SelectMany flattens start X,Y then end X,Y into that
                    // order.
                    Assert.Equal(new[] { 100.0, 50, 110, 50 }, new[] { "StartNode", "EndNode" }.SelectMany(n => new[] { (double)inBlock[n]["Position"]["X"], (double)inBlock[n]["Position"]["Y"] }));
                }
                finally
                {
                    // Runs even when an assertion fails, so a failing run leaves no file behind.
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void ACircleOnAChosenLayerIsGroupedWithItsLines()
        {
            // A round lot outline drawn as a circle beside a lot line, both on the chosen layer.
            string circle = null;
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), "C-LL");
                // The circle's handle is kept to pick its edge out of the group.
                circle = JobDrawing.Add(tr, ms, new Circle(new Point3d(50, 50, 0), Vector3d.ZAxis, 10), "C-LL");
            }))
            using (var tr = drawing.Database.TransactionManager.StartTransaction())
            {
                var ids = drawing.Document.Editor.SelectAll().Value.GetObjectIds();
                var layers = new Dictionary<string, List<LayerModel>> { ["C-LL"] = new List<LayerModel> { new LayerModel("lot_lines", "C-LL") } };
                var processor = new GeometryHistoricalDataProcessor(drawing.Document, layers, null, ids);
                // With a null callback the test checks only the grouped edges in processor.Edges,
                // and no output path is set up.
                processor.ProcessGeometryHistoricalData(null);
                // Two edges: the line and the circle, so the circle counts as a single edge.
                Assert.Equal(2, processor.Edges["lot_lines"].Count);
                // The edge's ObjectId handle is compared as a string with what Add returned.
                Assert.Contains(processor.Edges["lot_lines"], e => e.ObjectId.Handle.ToString() == circle);
                tr.Commit();
            }
        }

        [Fact]
        public void EachFileNamesTheUnitsOfTheDrawingItWasExtractedFrom()
        {
            // Data extracted from a drawing in feet, then from one in meters: the second file says meters.
            foreach (var units in new[] { UnitsValue.Feet, UnitsValue.Meters })
            {
                using (var drawing = new JobDrawing((tr, ms) =>
                {
                    // Insunits is set inside the build callback, before JobDrawing saves and opens
                    // the drawing, so the opened document carries it.
                    ms.Database.Insunits = units;
                    JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), "C-LL");
                }))
                {
                    // A new file per pass, so the Meters pass never reads what the Feet pass
                    // wrote.
                    string path = Path.Combine(Path.GetTempPath(), "lordetec-historical-" + Guid.NewGuid().ToString("N") + ".json");
                    var layers = new Dictionary<string, List<LayerModel>> { ["C-LL"] = new List<LayerModel> { new LayerModel("lot_lines", "C-LL") } };
                    try
                    {
                        using (var tr = drawing.Database.TransactionManager.StartTransaction())
                        {
                            var processor = new GeometryHistoricalDataProcessor(drawing.Document, layers, null, drawing.Document.Editor.SelectAll().Value.GetObjectIds());
                            processor.ProcessGeometryHistoricalData(() => new JsonServices<Dictionary<string, List<SimplifiedEdgeWrapperBase>>>(
                                drawing.Document.Editor, Path.GetFileName(path), Path.GetDirectoryName(path), processor.Edges,
                                new GradingFeatureLineData(), JsonServiceProcessType.Serialize).Execute());
                            tr.Commit();
                        }
                        // Compared with UnitsValue.ToString(), so UnitType holds the enum name:
                        // Feet on the first pass, Meters on the second.
                        Assert.Equal(units.ToString(), (string)JObject.Parse(File.ReadAllText(path))["Metadata"]["UnitType"]);
                    }
                    finally
                    {
                        File.Delete(path);
                    }
                }
            }
        }

        [Fact]
        public void OnlyTheChosenLayersAreGroupedUnderEachOfTheirNames()
        {
            // A drawing layer chosen under two names fills both groups; a curve on a layer not chosen is left out,
            // and with nothing chosen there is nothing to extract.
            using (var drawing = new JobDrawing((tr, ms) =>
            {
                JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), "C-LL");
                // C-RW is not chosen, so this line must not reach either group.
                JobDrawing.Add(tr, ms, new Line(new Point3d(0, 5, 0), new Point3d(10, 5, 0)), "C-RW");
            }))
            using (var tr = drawing.Database.TransactionManager.StartTransaction())
            {
                var ids = drawing.Document.Editor.SelectAll().Value.GetObjectIds();
                // One drawing layer listed under two names; each name becomes its own key in
                // Edges.
                var layers = new Dictionary<string, List<LayerModel>>
                {
                    ["C-LL"] = new List<LayerModel> { new LayerModel("lot_lines", "C-LL"), new LayerModel("rear", "C-LL") }
                };
                var processor = new GeometryHistoricalDataProcessor(drawing.Document, layers, null, ids);
                processor.ProcessGeometryHistoricalData(null);
                // Assert.Equal compares sequences in order, so the keys must come out in the order
                // the LayerModels were listed.
                Assert.Equal(new[] { "lot_lines", "rear" }, processor.Edges.Keys);
                // Each group holds exactly one edge, the C-LL line: it is filed once under each
                // name and C-RW adds nothing.
                Assert.All(processor.Edges.Values, edges => Assert.Single(edges));

                // Same drawing and ids, but an empty layer map: nothing can be extracted.
                Assert.False(new GeometryHistoricalDataProcessor(drawing.Document, new Dictionary<string, List<LayerModel>>(), null, ids).CanExtract);
                tr.Commit();
            }
        }
    }
}
