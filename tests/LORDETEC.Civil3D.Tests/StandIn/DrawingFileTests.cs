using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace LORDETEC.Civil3D.Tests.StandIn
{
    // The host stand-in's drawing file: every job starts from a drawing read this way and ends by saving it.
    public class DrawingFileTests : IDisposable
    {
        private const string Drawing = @"{
  ""layers"": [ { ""name"": ""LOT-LINES"", ""color"": 3 } ],
  ""entities"": [
    { ""type"": ""Polyline"", ""handle"": ""100"", ""layer"": ""LOT-LINES"", ""closed"": true,
      ""vertices"": [ [0, 0], [30, 0], [30, 20, 0.5], [0, 20] ] },
    { ""type"": ""Line"", ""handle"": ""101"", ""layer"": ""LOT-LINES"", ""start"": [0, 20], ""end"": [0, 40] }
  ]
}";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "drawing-file-tests-" + Guid.NewGuid().ToString("N"));

        public DrawingFileTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        private Database Read(string path)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
            return db;
        }

        [Fact]
        public void ChangesCommittedInATransactionSurviveSaveAndRead()
        {
            string source = Path.Combine(_dir, "lots.json");
            File.WriteAllText(source, Drawing);
            var db = Read(source);
            ObjectId lineId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(db.GetObjectId(false, new Handle(0x100), 0), OpenMode.ForWrite);
                Assert.Equal(4, pl.NumberOfVertices);
                pl.SetPointAt(1, new Point2d(40, 0));
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var line = new Line(new Point3d(40, 0, 0), new Point3d(50, 0, 0)) { Layer = "LOT-LINES" };
                lineId = ms.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
                tr.Commit();
            }
            string saved = Path.Combine(_dir, "saved.dwg");
            db.SaveAs(saved, DwgVersion.Current);

            var again = Read(saved);
            using (var tr = again.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(again.GetObjectId(false, new Handle(0x100), 0), OpenMode.ForRead);
                Assert.Equal(new Point2d(40, 0), pl.GetPoint2dAt(1));
                Assert.Equal(0.5, pl.GetBulgeAt(2));
                Assert.True(pl.Closed);
                var line = (Line)tr.GetObject(again.GetObjectId(false, lineId.Handle, 0), OpenMode.ForRead);
                Assert.Equal(new Point3d(50, 0, 0), line.EndPoint);
                Assert.Equal("LOT-LINES", line.Layer);
                var ms = (BlockTableRecord)tr.GetObject(again.CurrentSpaceId, OpenMode.ForRead);
                Assert.Equal(3, System.Linq.Enumerable.Count(ms));
            }
        }

        [Fact]
        public void AbortAndDisposeWithoutCommitUndoEveryChange()
        {
            string source = Path.Combine(_dir, "lots.json");
            File.WriteAllText(source, Drawing);
            var db = Read(source);
            var plId = db.GetObjectId(false, new Handle(0x100), 0);
            var lineId = db.GetObjectId(false, new Handle(0x101), 0);
            ObjectId addedId;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(plId, OpenMode.ForWrite);
                pl.RemoveVertexAt(3);
                pl.Closed = false;
                tr.GetObject(lineId, OpenMode.ForWrite).Erase();
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                var circle = new Circle(Point3d.Origin, Vector3d.ZAxis, 5);
                addedId = ms.AppendEntity(circle);
                tr.AddNewlyCreatedDBObject(circle, true);
                // Disposed without Commit.
            }
            Assert.False(addedId.IsValid);
            Assert.False(lineId.IsErased);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var pl = (Polyline)tr.GetObject(plId, OpenMode.ForRead);
                Assert.Equal(4, pl.NumberOfVertices);
                Assert.True(pl.Closed);
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                Assert.Equal(new[] { plId, lineId }, System.Linq.Enumerable.ToArray(ms));
                tr.Abort();
            }
        }
    }
}
