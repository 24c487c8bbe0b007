using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Xunit;

namespace LORDETEC.Civil3D.Tests.Host {
    public class HostSessionTests {
        [Fact]
        public void RunsARegisteredCommandWithItsPromptsAnsweredFromInput() {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, "{ \"layers\": [ { \"name\": \"LOT-LINES\" } ] }");
            var output = new StringWriter();
            TextWriter previous = Console.Out;
            Console.SetOut(output);
            int code;
            try {
                // The command name is matched in any case; a count that is not a number is refused and
                // the prompt reads the next line; an unknown command is reported and the session goes on.
                code = Civil3DHost.Session.Run(typeof(HostSessionTests).Assembly, path,
                    new StringReader("hosttest_layer\nlot-lines\nmany\n3\nNOSUCHCOMMAND\n"));
            }
            finally {
                Console.SetOut(previous);
                File.Delete(path);
            }

            string text = output.ToString();
            Assert.Equal(0, code);
            Assert.Contains("Requires an integer value.", text);
            Assert.Contains("Layer lot-lines is in the drawing; 3 copies asked.", text);
            Assert.Contains("Unknown command \"NOSUCHCOMMAND\".", text);
        }
    }

    public class HostTestCommands {
        [CommandMethod("HOSTTEST_LAYER")]
        public void AskForALayer() {
            Editor editor = Application.DocumentManager.MdiActiveDocument.Editor;
            PromptResult name = editor.GetString("\nLayer name: ");
            PromptIntegerResult count = editor.GetInteger(new PromptIntegerOptions("\nCopies: "));
            using (Transaction transaction = editor.Document.Database.TransactionManager.StartTransaction()) {
                var layers = (LayerTable)transaction.GetObject(editor.Document.Database.LayerTableId, OpenMode.ForRead);
                if (name.Status == PromptStatus.OK && count.Status == PromptStatus.OK && layers.Has(name.StringResult))
                    editor.WriteMessage("\nLayer " + name.StringResult + " is in the drawing; " + count.Value + " copies asked.");
                transaction.Commit();
            }
        }
    }
}
