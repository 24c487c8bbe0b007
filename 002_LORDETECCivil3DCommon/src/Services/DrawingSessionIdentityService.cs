/*
 * Gives each open AutoCAD document a string identity that stays with the drawing across saves,
 * backed by a path-to-GUID map in a JSON file under local application data. Get creates the
 * per-document identity once through the weak table, seeding it from the store by the document's
 * current name. It then asks the store to move the entry to the document's present name.
 * CreateIdentity also hooks the database's SaveComplete event, so a save under a new file name
 * moves the stored entry there.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Loggers;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace LORDETEC.Civil3D.Common.Services
{
    internal static class DrawingSessionIdentityService
    {
        /// <summary>
        /// Keys on the Document object without keeping it alive, so an identity lasts as long as
        /// the open document, and the first stored result of CreateIdentity is reused on later
        /// calls.
        /// </summary>
        private static readonly ConditionalWeakTable<Document, DrawingIdentity> Identities = new();
        private static readonly DrawingSessionIdentityStore Store = new(
            new PhysicalFileSystem(),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LORDETEC",
                "Civil3D",
                "Data",
                "DrawingSessionIds.json"),
            message => GradingFeatureLinesLogger.Debug($"\n[DrawingSessionIdentityService] {message}"));

        public static string? Get(Document document)
        {
            if (document == null)
            {
                return null;
            }

            var identity = Identities.GetValue(document, CreateIdentity);
            // This runs on every call to keep the store in step with the document's current name;
            // the store returns false for unrooted names, such as a drawing never saved, and
            // DrawingPath then stays as it was.
            MoveIdentityToCurrentPath(identity, document.Name);
            return identity.Value;
        }

        private static DrawingIdentity CreateIdentity(Document document)
        {
            var identity = new DrawingIdentity(Store.GetOrCreate(document.Name), document.Name);
            if (document.Database != null)
            {
                // The handler captures this identity, so every later save to a file re-keys the
                // same GUID under the saved file name.
                document.Database.SaveComplete += (_, args) => MoveIdentityToCurrentPath(identity, args.FileName);
            }
            return identity;
        }

        private static void MoveIdentityToCurrentPath(DrawingIdentity identity, string drawingPath)
        {
            // DrawingPath changes only when the store accepted the move, so a rejected path leaves
            // the old one as the source of the next move.
            if (Store.Move(identity.DrawingPath, drawingPath, identity.Value))
            {
                identity.DrawingPath = drawingPath;
            }
        }

        private sealed class DrawingIdentity
        {
            public DrawingIdentity(string value, string drawingPath)
            {
                Value = value;
                DrawingPath = drawingPath;
            }

            public string Value { get; }
            public string? DrawingPath { get; set; }
        }
    }
}
