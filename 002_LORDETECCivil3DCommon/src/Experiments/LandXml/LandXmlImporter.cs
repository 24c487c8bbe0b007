/*
 * Loads a road export JSON written by the LandXML viewer and rebuilds each road in the active
 * Civil 3D drawing. LandXmlImportService picks and checks the file, deserializes it into
 * CorridorExport and passes it to CorridorReproducer.ReproduceAll, which runs every road inside
 * one transaction. For each road, the alignment is built first, then the profile and assembly,
 * then a corridor if both exist, then a surface. Progress and warnings go to the command line.
 * Most step failures are logged there and the run moves on, but an exception that escapes a road
 * aborts the whole transaction and reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using LORDETEC.Civil3D.Common.Experiments.LandXml.Builders;
using Newtonsoft.Json;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;


namespace LORDETEC.Civil3D.Common.Experiments.LandXml
{
    /// <summary>
    /// Civil 3D importer that reproduces roads from the JSON contract written by
    /// the LandXML WebView2 viewer.
    /// </summary>
    public static class LandXmlImportService
    {

        /// <summary>Linework sidecar from LandXML viewer — not a corridor export.</summary>
        public static bool IsLineworkSidecar(string path)
        {
            // Only the last path segment is tested, ignoring case, so
            // 'C:\Exports\Road_LINEWORK.json' counts as a sidecar while
            // 'C:\x_linework.json\road.json' does not.
            string name = Path.GetFileName(path);
            return name.EndsWith("_linework.json", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("-linework.json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Preferred file type for corridor generation.</summary>
        public static bool LooksLikeCorridorDataJson(string path) =>
            Path.GetFileName(path).EndsWith("-data.json", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Orders JSON paths so the most likely corridor file comes first. Sidecars are dropped
        /// unless every file is one, then names ending in -data.json come first, then newer write
        /// times. Example: [a_linework.json, b.json, c-data.json] becomes [c-data.json, b.json],
        /// while [a_linework.json] on its own is kept.
        /// </summary>
        public static List<string> OrderCorridorImportCandidates(IEnumerable<string> allJson)
        {
            var list = allJson.ToList();
            var preferred = list.Where(f => !IsLineworkSidecar(f)).ToList();
            // Sorting a bool in descending order puts true before false, which is what moves
            // -data.json files to the front; the stable ThenBy then breaks ties by last write
            // time, newest first.
            var ordered = (preferred.Count > 0 ? preferred : list)
                .OrderByDescending(LooksLikeCorridorDataJson)
                .ThenByDescending(f => File.GetLastWriteTime(f))
                .ToList();
            return ordered;
        }

        /// <summary>
        /// Prompts for a JSON file and regenerates roads from it. The list on disk
        /// is a convenience only — you can still pick any export *-data.json path.
        /// </summary>
        public static void ImportFromUserSelection(Document doc)
        {
            var ed = doc.Editor;
            ed.WriteMessage("\n══════════════════════════════════════════════");
            ed.WriteMessage("\n  LORDETEC Generate Corridor (Experimental)");
            ed.WriteMessage("\n══════════════════════════════════════════════");
            // A null or empty path from the dialog means the user cancelled, so the banner is
            // closed here because ImportFromFile, which normally closes it, is never reached.
            var path = PromptForCorridorJsonPath();
            if (string.IsNullOrEmpty(path))
            {
                ed.WriteMessage("\n  (cancelled — no file selected)");
                ed.WriteMessage("\n══════════════════════════════════════════════\n");
                return;
            }

            ImportFromFile(doc, path);
        }

        /// <summary>
        /// Shows a modal WinForms open dialog and returns the chosen path, or null when it is
        /// closed without OK. GetDataDirectory creates the data folder if needed, so the Documents
        /// fallback applies only when that folder still does not exist afterwards.
        /// </summary>
        public static string PromptForCorridorJsonPath()
        {
            string dataDir = LandXmlDataPath.GetDataDirectory();

            string initialDir = Directory.Exists(dataDir)
                ? dataDir
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            using var dlg = new OpenFileDialog();
            dlg.Title = "Select corridor export JSON";
            dlg.Filter = "Corridor JSON (*.json)|*.json|All files (*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.InitialDirectory = initialDir;
            // RestoreDirectory puts the process working directory back after the dialog, so
            // browsing elsewhere does not change where relative paths resolve.
            dlg.RestoreDirectory = true;
            dlg.CheckFileExists = true;
            dlg.Multiselect = false;

            if (dlg.ShowDialog() != DialogResult.OK)
                return null;

            return dlg.FileName;
        }

        /// <summary>
        /// Imports and reproduces the roads described in the given JSON file.
        /// </summary>
        public static void ImportFromFile(Document doc, string jsonPath)
        {
            // Each exit path writes the closing rule line itself, so the banner opened by
            // ImportFromUserSelection is closed whether the run stops on a missing file, a parse
            // error, an empty road list or after reproduction.
            var ed = doc.Editor;

            if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
            {
                ed.WriteMessage($"\n[ERROR] File not found:\n  {jsonPath}");
                ed.WriteMessage("\n══════════════════════════════════════════════\n");
                return;
            }

            ed.WriteMessage($"\n  Loading: {Path.GetFileName(jsonPath)}");
            ed.WriteMessage($"\n  Path:    {jsonPath}");
            // A sidecar only triggers a warning; the import still goes ahead with that file.
            if (IsLineworkSidecar(jsonPath))
            {
                ed.WriteMessage("\n[WARN] This file looks like a linework bundle, not a corridor export.");
                ed.WriteMessage("\n       Export corridor data from the LandXML viewer using JSON export (*-data.json).");
            }

            // Only I/O, JSON and null-result errors are caught below; any other exception from
            // reading or deserializing propagates to the caller.
            CorridorExport export;
            try
            {
                var json = File.ReadAllText(jsonPath);
                export = JsonConvert.DeserializeObject<CorridorExport>(json);
                // An empty file or the JSON literal null deserializes to null rather than
                // throwing, so it is turned into InvalidDataException to share the parse-error
                // path.
                if (export == null) throw new InvalidDataException("Null result after deserialization.");
            }
            catch (Exception ex) when (ex is IOException || ex is JsonReaderException || ex is JsonSerializationException || ex is InvalidDataException)
            {
                ed.WriteMessage($"\n[ERROR] Failed to parse JSON: {ex.Message}");
                ed.WriteMessage("\n══════════════════════════════════════════════\n");
                return;
            }

            ed.WriteMessage($"\n  Source:  {export.SourceFile}");
            ed.WriteMessage($"\n  Roads:   {export.Roads.Count}");
            ed.WriteMessage($"\n  Exported: {export.ExportedAt}");

            // Roads defaults to an empty list, so a JSON object without a roads key ends here
            // instead of failing on null.
            if (export.Roads.Count == 0)
            {
                ed.WriteMessage("\n[WARN] No roads in this file. LORDETEC_CORRIDOR expects the LandXML viewer JSON export (top-level \"roads\" array), typically named *-data.json.");
                ed.WriteMessage("\n══════════════════════════════════════════════\n");
                return;
            }

            try
            {
                // ReproduceAll rethrows whatever aborted its transaction. Only the three exception
                // types below are reported here; any other type propagates to the command that
                // called this method.
                var result = CorridorReproducer.ReproduceAll(export);
                ed.WriteMessage($"\n\n{result}");
            }
            catch (InvalidOperationException ex)
            {
                ed.WriteMessage($"\n[ERROR] Reproduction failed: {ex.Message}");
            }
            catch (InvalidDataException ex)
            {
                ed.WriteMessage($"\n[ERROR] Reproduction failed: {ex.Message}");
            }
            catch (ArgumentException ex)
            {
                ed.WriteMessage($"\n[ERROR] Reproduction failed: {ex.Message}");
            }

            ed.WriteMessage("\n══════════════════════════════════════════════\n");
        }

        /// <summary>
        /// Lists files in the lordetec\data folder with their road counts.
        /// </summary>
        public static void ListDataFiles(Document doc)
        {
            // Parses every *.json in the data folder as CorridorExport just to count roads. A JSON
            // object with no roads key lists 0 roads rather than an error, because unknown keys
            // are ignored and Roads keeps its empty default.
            var ed = doc.Editor;
            string dir = LandXmlDataPath.GetDataDirectory();

            ed.WriteMessage($"\n  LORDETEC data directory: {dir}\n");

            if (!Directory.Exists(dir))
            {
                ed.WriteMessage("  (directory does not exist)\n");
                return;
            }

            // Newest files are listed first, the same write-time order used for import candidates.
            var files = Directory.GetFiles(dir, "*.json")
                                 .OrderByDescending(f => File.GetLastWriteTime(f))
                                 .ToList();

            if (files.Count == 0)
            {
                ed.WriteMessage("  (no JSON files found)\n");
                return;
            }

            foreach (var f in files)
            {
                try
                {
                    var export = JsonConvert.DeserializeObject<CorridorExport>(File.ReadAllText(f));
                    var warn = IsLineworkSidecar(f) ? "  [linework sidecar]" : "";
                    // The ,-40 format left-aligns the file name in 40 characters so road counts
                    // line up, and longer names push the columns right. export is null for an
                    // empty file or literal null, which prints as 0 roads.
                    ed.WriteMessage($"\n  {Path.GetFileName(f),-40} {export?.Roads.Count ?? 0} roads  {export?.ExportedAt}{warn}");
                }
                catch (IOException) { ed.WriteMessage($"\n  {Path.GetFileName(f),-40} (parse error)"); }
                catch (JsonReaderException) { ed.WriteMessage($"\n  {Path.GetFileName(f),-40} (parse error)"); }
                catch (JsonSerializationException) { ed.WriteMessage($"\n  {Path.GetFileName(f),-40} (parse error)"); }
            }

            ed.WriteMessage("\n");
        }
    }

    /// <summary>
    /// Reproduces roads in Civil 3D from the JSON contract.
    /// Handles transactions and error reporting.
    /// </summary>
    public static class CorridorReproducer
    {
        // Tracks what was actually created so we can report accurately
        private class ReproducedIds
        {
            /// <summary>
            /// Every id starts as ObjectId.Null, so a step that was skipped or failed leaves its
            /// slot Null, and IsNull tells which objects exist.
            /// </summary>
            public ObjectId AlignId = ObjectId.Null;
            public ObjectId ProfileId = ObjectId.Null;
            public ObjectId AssemblyId = ObjectId.Null;
            public ObjectId CorridorId = ObjectId.Null;
            public ObjectId SurfaceId = ObjectId.Null;
        }

        // ── Main entry point ──────────────────────────────────────────────────
        public static string ReproduceAll(CorridorExport export)
        {
            // Works on the active drawing rather than a passed-in document. The transaction
            // commits only after all roads finish; any exception escaping a road aborts it,
            // discarding roads already built in this run. After the commit, a ZOOM Extents command
            // is queued, which AutoCAD runs once the current command returns.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            var civDoc = CivilApplication.ActiveDocument;

            using var tr = db.TransactionManager.StartTransaction();
            try
            {
                foreach (var road in export.Roads)
                {
                    ed.WriteMessage($"\n\n── Reproducing '{road.Name}' ──────────────────────────");
                    ReproduceRoad(civDoc, db, tr, road, ed);
                }

                tr.Commit();
            }
            catch (Exception ex)
            {
                tr.Abort();
                ed.WriteMessage($"\n[CorridorReproducer] Fatal error: {ex.Message}");
                throw;
            }

            // Zoom to newly created geometry
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_.ZOOM _E\n", true, false, false);

            // The count is every road in the export, whether or not its steps were skipped;
            // per-road outcomes appear only on the command line.
            return $"Reproduced {export.Roads.Count} road(s). See command line for details.";
        }

        /// <summary>
        /// Reproduces one road and returns the ids of what was created.
        /// A failed alignment skips the road; a missing profile or assembly skips the corridor.
        /// </summary>
        private static ReproducedIds ReproduceRoad(CivilDocument civDoc, Database db, Transaction tr, RoadData road, Editor ed)
        {
            // Builders signal failure by returning ObjectId.Null. Everything after the alignment
            // depends on it, so an alignment failure ends the road with every id still Null.
            var ids = new ReproducedIds();

            // ── Pass 1: create alignment, profile, assembly ───────────────────
            ids.AlignId = AlignmentBuilder.Build(civDoc, db, tr, road);
            if (ids.AlignId.IsNull)
            {
                ed.WriteMessage($"\n  [ERROR] Alignment creation failed for '{road.Name}' — skipping road.");
                return ids;
            }

            // The profile is built on the new alignment and so must follow it; the assembly is
            // built from the road data alone.
            ids.ProfileId = ProfileBuilder.Build(civDoc, db, tr, road, ids.AlignId);
            ids.AssemblyId = AssemblyBuilder.Build(civDoc, db, tr, road);

            if (ids.ProfileId.IsNull || ids.AssemblyId.IsNull)
            {
                ed.WriteMessage($"\n  [WARN] Skipping corridor creation for '{road.Name}' — missing profile or assembly.");
            }
            else
            {
                ids.CorridorId = CreateCorridor(civDoc, db, tr, road, ids, ed);
            }

            // ── Surface is created independently of corridor success ─────────
            ids.SurfaceId = SurfaceBuilder.Build(civDoc, db, tr, road);

            // The surface from SurfaceBuilder is built whether or not the corridor succeeded, but
            // not when the alignment failed, since that path returned earlier.
            return ids;
        }

        /// <summary>
        /// Creates the corridor, sets its stations, rebuilds, adds a top surface and rebuilds
        /// again. A failure in an inner step is logged as a warning and the next step still runs. A
        /// runtime, invalid-operation or argument exception that escapes those steps is logged and
        /// turned into ObjectId.Null, so the shared transaction is not aborted.
        /// </summary>
        private static ObjectId CreateCorridor(CivilDocument civDoc, Database db, Transaction tr, RoadData road, ReproducedIds ids, Editor ed)
        {
            try
            {
                string regionName = "BL Region";
                // The corridor is named after the road, with a baseline named 'Baseline' and a
                // region named 'BL Region'.
                var cid = civDoc.CorridorCollection.Add(
                    road.Name,
                    "Baseline",
                    ids.AlignId,
                    ids.ProfileId,
                    regionName,
                    ids.AssemblyId);

                var corridor = (Autodesk.Civil.DatabaseServices.Corridor)tr.GetObject(cid, OpenMode.ForWrite);

                // ── Stations: replace default with source XS positions ────────
                if (corridor.Baselines.Count > 0 && road.CrossSects.Count > 0)
                {
                    // Only the first region of the first baseline receives stations. Its
                    // additional stations are cleared first, so the added stations are exactly the
                    // source cross-section stations, for example 0, 25.5 and 50.
                    var region = corridor.Baselines[0].BaselineRegions[0];
                    region.ClearAdditionalStations();

                    foreach (var xs in road.CrossSects)
                    {
                        try
                        {
                            // A station the region rejects is logged and skipped so the remaining
                            // stations are still added.
                            region.AddStation(xs.Sta, "XS");
                        }
                        catch (ArgumentException taEx)
                        {
                            ed.WriteMessage($"\n    [WARN] AddStation skipped at sta {xs.Sta:F2}: {taEx.Message}");
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception acEx)
                        {
                            ed.WriteMessage($"\n    [WARN] AddStation skipped at sta {xs.Sta:F2}: {acEx.Message}");
                        }
                    }
                    // The count reported is the number of source cross-sections, including any
                    // station skipped above.
                    ed.WriteMessage($"\n    Stations: {road.CrossSects.Count} from source XS data");
                }

                // ── Design speeds: report to the command line ─────────────────
                foreach (var ds in road.DesignSpeeds)
                {
                    // Design speeds are only written to the command line; the mph unit exists only
                    // in the message text.
                    ed.WriteMessage($"\n    Design speed: {ds.Speed:F0} mph @ sta {ds.StaStart:F2}");
                }

                // ── Pass 1 rebuild ────────────────────────────────────────────
                try
                {
                    // The first rebuild computes corridor geometry before a surface is attached; a
                    // failed rebuild is a warning and the surface steps still run.
                    corridor.Rebuild();
                    ed.WriteMessage("\n    Pass 1 rebuild complete");
                }
                catch (Autodesk.AutoCAD.Runtime.Exception rbEx)
                {
                    ed.WriteMessage($"\n    [WARN] Pass 1 rebuild: {rbEx.Message}");
                }
                catch (InvalidOperationException ioEx)
                {
                    ed.WriteMessage($"\n    [WARN] Pass 1 rebuild: {ioEx.Message}");
                }
                catch (ArgumentException argEx)
                {
                    ed.WriteMessage($"\n    [WARN] Pass 1 rebuild: {argEx.Message}");
                }

                // ── Surface assignment: link code discovery ───────────────────
                try
                {
                    var surf = corridor.CorridorSurfaces.Add($"{road.Name}_Top");

                    bool linkAdded = false;
                    // Link codes are tried in this order and the first one AddLinkCode accepts
                    // wins; the break stops later codes from being added, so the surface gets at
                    // most one link code.
                    foreach (var code in new[] { "Top", "Pave1", "Pave" })
                    {
                        try
                        {
                            surf.AddLinkCode(code, false);
                            ed.WriteMessage($"\n    Corridor surface '{road.Name}_Top' using link code '{code}'");
                            linkAdded = true;
                            break;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception linkEx)
                        {
                            ed.WriteMessage($"\n    [WARN] Link code '{code}' rejected: {linkEx.Message}");
                        }
                        catch (InvalidOperationException ioEx)
                        {
                            ed.WriteMessage($"\n    [WARN] Link code '{code}' rejected: {ioEx.Message}");
                        }
                        catch (ArgumentException argEx)
                        {
                            ed.WriteMessage($"\n    [WARN] Link code '{code}' rejected: {argEx.Message}");
                        }
                    }

                    if (!linkAdded)
                        ed.WriteMessage("\n    [WARN] No usable link code found for corridor surface");

                    try
                    {
                        // The boundary follows the corridor extents and is named after the road,
                        // so road 'Main' gives surface 'Main_Top' and boundary 'Main_Outer'.
                        surf.Boundaries.AddCorridorExtentsBoundary($"{road.Name}_Outer");
                        ed.WriteMessage("\n    Outer boundary added");
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception bndEx)
                    {
                        ed.WriteMessage($"\n    [WARN] Outer boundary: {bndEx.Message}");
                    }
                    catch (InvalidOperationException ioEx)
                    {
                        ed.WriteMessage($"\n    [WARN] Outer boundary: {ioEx.Message}");
                    }
                    catch (ArgumentException argEx)
                    {
                        ed.WriteMessage($"\n    [WARN] Outer boundary: {argEx.Message}");
                    }

                    // IsBuild is set even when no link code or boundary was added.
                    surf.IsBuild = true;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception surfEx)
                {
                    ed.WriteMessage($"\n    [WARN] Corridor surface: {surfEx.Message}");
                }
                catch (InvalidOperationException ioEx)
                {
                    ed.WriteMessage($"\n    [WARN] Corridor surface: {ioEx.Message}");
                }
                catch (ArgumentException argEx)
                {
                    ed.WriteMessage($"\n    [WARN] Corridor surface: {argEx.Message}");
                }

                // ── Pass 2 rebuild: bakes surface ─────────────────────────────
                try
                {
                    // The second rebuild runs after the surface setup so the surface is built from
                    // the corridor; it runs even if that setup failed.
                    corridor.Rebuild();
                    ed.WriteMessage("\n    Pass 2 rebuild complete (surface baked)");
                }
                catch (Autodesk.AutoCAD.Runtime.Exception rbEx)
                {
                    ed.WriteMessage($"\n    [WARN] Pass 2 rebuild: {rbEx.Message}");
                }
                catch (InvalidOperationException ioEx)
                {
                    ed.WriteMessage($"\n    [WARN] Pass 2 rebuild: {ioEx.Message}");
                }

                // Success is reported even when the rebuilds or surface steps only produced
                // warnings.
                ed.WriteMessage($"\n  ✓ Corridor '{road.Name}' created");
                return cid;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Catch specific Civil 3D/AutoCAD errors, log and continue gracefully
                ed.WriteMessage($"\n  [ERROR] Corridor creation for '{road.Name}': {ex.Message}");
                // Returning ObjectId.Null records that the road has no corridor; ReproduceRoad
                // still goes on to build the road's surface.
                return ObjectId.Null;
            }
            catch (InvalidOperationException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Corridor creation for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
            catch (ArgumentException ex)
            {
                ed.WriteMessage($"\n  [ERROR] Corridor creation for '{road.Name}': {ex.Message}");
                return ObjectId.Null;
            }
        }
    }

    // ── JSON contract POCOs ───────────────────────────────────────────────────

    public class CorridorExport
    {
        /// <summary>
        /// Property initializers apply when a key is missing from the JSON, so absent keys give
        /// empty strings, a zero centroid and an empty Roads list instead of nulls.
        /// </summary>
        [JsonProperty("version")] public string Version { get; set; } = "1.0";
        [JsonProperty("exportedAt")] public string ExportedAt { get; set; } = "";
        [JsonProperty("sourceFile")] public string SourceFile { get; set; } = "";
        [JsonProperty("centroid")] public Centroid Centroid { get; set; } = new Centroid();
        [JsonProperty("roads")] public List<RoadData> Roads { get; set; } = new List<RoadData>();
    }

    /// <summary>
    /// Holds three coordinates read from the cx, cy and cz keys, each 0 when its key is missing.
    /// </summary>
    public class Centroid
    {
        [JsonProperty("cx")] public double Cx { get; set; }
        [JsonProperty("cy")] public double Cy { get; set; }
        [JsonProperty("cz")] public double Cz { get; set; }
    }
    
}
