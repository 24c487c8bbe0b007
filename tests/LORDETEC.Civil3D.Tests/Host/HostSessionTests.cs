using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Host {
    public class HostSessionTests {
        private const string Drawing = "DRAWING_JSON";

        [Fact]
        public void RunsARegisteredCommandWithItsPromptAnsweredFromInput() {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, Drawing);
            var output = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(output);
            int code;
            try {
                // A wrong handle is refused and the prompt reads the next line; the command name is
                // matched in any case; an unknown command is reported and the session goes on.
                code = Civil3DHost.Session.Run(typeof(HostSessionTests).Assembly, path,
                    new StringReader("hosttest_pick\nFFFF\n2B\nNOSUCHCOMMAND\n"));
            }
            finally {
                Console.SetOut(previous);
                File.Delete(path);
            }

            string text = output.ToString();
            Assert.Equal(0, code);
            Assert.Contains("no entity has the handle FFFF", text);
            Assert.Contains("Picked 2B on layer LOT-LINES", text);
            Assert.Contains("Unknown command \"NOSUCHCOMMAND\".", text);
        }
    }

    public class HostTestCommands {
        [CommandMethod("HOSTTEST_PICK")]
        public void Pick() {
            Document document = Application.DocumentManager.MdiActiveDocument;
            PromptEntityResult picked = document.Editor.GetEntity("\nSelect an entity: ");
            if (picked.Status != PromptStatus.OK) return;
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction()) {
                var entity = (Entity)transaction.GetObject(picked.ObjectId, OpenMode.ForRead);
                document.Editor.WriteMessage("\nPicked " + entity.Handle + " on layer " + entity.Layer);
                transaction.Commit();
            }
        }
    }
}
