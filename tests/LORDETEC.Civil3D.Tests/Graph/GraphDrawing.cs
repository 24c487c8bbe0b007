using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Tests.Jobs;

namespace LORDETEC.Civil3D.Tests.Graph
{
    // The checks of the graph code open their curves through the active document's top transaction: a drawing of
    // the given lot lines opened as the host's document, with a transaction kept open and the curves read in it
    // (in the order given).
    internal sealed class GraphDrawing : IDisposable
    {
        private readonly JobDrawing _drawing;

        public Transaction Transaction { get; }
        public List<Curve> Curves { get; }
        public Database Database => _drawing.Database;

        public GraphDrawing(params Curve[] curves)
        {
            _drawing = new JobDrawing((tr, ms) =>
            {
                foreach (var curve in curves)
                    JobDrawing.Add(tr, ms, curve, "LOT LINES");
            });
            Transaction = Database.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)Transaction.GetObject(Database.CurrentSpaceId, OpenMode.ForRead);
            Curves = ms.Cast<ObjectId>().Select(id => (Curve)Transaction.GetObject(id, OpenMode.ForRead)).ToList();
        }

        public void Dispose()
        {
            Transaction.Dispose();
            _drawing.Dispose();
        }
    }
}
