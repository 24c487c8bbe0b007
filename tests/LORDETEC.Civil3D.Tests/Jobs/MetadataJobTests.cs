/*
 * Checks that an operation result stored on a line under a name reads back unchanged, and that
 * RESETMETADATA's work returns it to the state a fresh OperationResult has. The result is written
 * inside a locked document, as a check command would write it. The reset is run through a nested
 * subclass that calls the command's Run directly. Read opens the line in a transaction of its own
 * to fetch the stored result.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Types;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    [Collection("Jobs")]
    public class MetadataJobTests
    {
        // RESETMETADATA's work, without the command's start-up gate.
        private sealed class ResetMetadataWork : ResetMetadataCommand
        {
            /// <summary>
            /// Makes the inherited Run callable from the test on the given document.
            /// </summary>
            public void RunOn(Document doc) => Run(doc);
        }

        private static OperationResult Read(JobDrawing drawing, ObjectId id, string name)
        {
            using (var tr = drawing.Database.TransactionManager.StartTransaction())
            {
                // The name is the key of the stored result, so a read finds the write only when
                // both pass the same string.
                var result = ResultBufferHelpers.GetResultBufferByName(tr.GetObject(id, OpenMode.ForRead), name);
                tr.Commit();
                return result;
            }
        }

        [Fact]
        public void MetadataWrittenOnALotLineIsReadBackAndResetMetadataClearsIt()
        {
            using (var drawing = new JobDrawing((tr, ms) =>
                JobDrawing.Add(tr, ms, new Line(new Point3d(0, 0, 0), new Point3d(10, 0, 0)))))
            {
                ObjectId lineId = drawing.Entities<Line>()[0].ObjectId;
                // The enum member's name serves as the key for the write, the reads and the reset
                // check.
                string name = ProcessType.Overlaps.ToString();
                // Written as a check command writes it, in the command's locked document.
                using (drawing.Document.LockDocument())
                using (var tr = drawing.Database.TransactionManager.StartTransaction())
                {
                    var flagged = new OperationResult(ProcessType.Overlaps) { ActionResultType = ActionResultType.Invalid, Value = "overlaps lot 2" };
                    ResultBufferHelpers.SetResultBufferByName(tr.GetObject(lineId, OpenMode.ForRead), flagged, name);
                    tr.Commit();
                }

                var stored = Read(drawing, lineId, name);
                Assert.Equal(ActionResultType.Invalid, stored.ActionResultType);
                Assert.Equal("overlaps lot 2", stored.Value);

                drawing.Command(() => new ResetMetadataWork().RunOn(drawing.Document));

                var reset = Read(drawing, lineId, name);
                // The expected state comes from a newly built OperationResult rather than a
                // literal, so it follows that constructor's default.
                Assert.Equal(new OperationResult(ProcessType.Overlaps).ActionResultType, reset.ActionResultType);
                // Only the written text has to be gone; what the reset leaves in Value is not
                // checked.
                Assert.NotEqual("overlaps lot 2", reset.Value);
            }
        }
    }
}
