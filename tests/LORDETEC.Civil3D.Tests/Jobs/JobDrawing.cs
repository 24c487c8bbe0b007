using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Civil3DApi.Hosting;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LORDETEC.Civil3D.Tests.Jobs
{
    // The jobs work on the host's active document, so the job tests run one at a time.
    [CollectionDefinition("Jobs", DisableParallelization = true)]
    public class JobsCollection { }

    // A drawing the test builds through the stand-in's database, opened as the host's active document, with the
    // answers to the job's prompts put on the host's input. Disposing closes it.
    internal sealed class JobDrawing : IDisposable
    {
        private readonly string _path;

        public Document Document { get; }
        public Database Database => Document.Database;

        public JobDrawing(Action<Transaction, BlockTableRecord> build)
        {
            var db = new Database(true, true);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                build(tr, ms);
                tr.Commit();
            }
            _path = Path.Combine(Path.GetTempPath(), "lordetec-job-" + Guid.NewGuid().ToString("N") + ".json");
            db.SaveAs(_path, DwgVersion.Current);
            Document = CoreApplication.DocumentManager.Open(_path);
        }

        // The answers to the job's prompts, one line a prompt (an entity is its handle).
        public void Answer(params string[] lines) => HostInput.Attach(new StringReader(string.Join("\n", lines) + "\n"));

        // Runs work as the host runs a modal command: in the document's context, with the document locked.
        public void Command(Action work)
        {
            using (Document.LockDocument())
            {
                CoreApplication.DocumentManager.IsApplicationContext = false;
                try { work(); }
                finally { CoreApplication.DocumentManager.IsApplicationContext = true; }
            }
        }

        public static string Add(Transaction tr, BlockTableRecord ms, Entity entity, string layer = "0")
        {
            entity.Layer = layer;
            ms.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            return entity.Handle.ToString();
        }

        // The live entities of model space, read in a transaction of their own.
        public List<T> Entities<T>() where T : Entity
        {
            using (var tr = Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(Database.CurrentSpaceId, OpenMode.ForRead);
                var list = ms.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
                tr.Commit();
                return list;
            }
        }

        public void Dispose()
        {
            CoreApplication.DocumentManager.Close(Document);
            File.Delete(_path);
        }
    }
}
