/*
 * Runs a diagnostic command that reports on every external reference or overlay block in the
 * current drawing. For each resolved one, it tests writing curve geometry back into a temporary
 * copy of the referenced DWG. Run records the XLOADCTL system variable, then walks the block table
 * under a document lock and a transaction. It hands each xref block record to InspectXref, which
 * records paths, status, layer names and curves before calling RoundTripThroughFileCopy. That
 * method copies the file to the temp folder, resolves the sampled handles in the copy, replays
 * each curve through CurveGeometryUpdater, saves the copy and deletes it. All results go into one
 * nested dictionary, which WriteReport serializes to JSON, logs and writes to a timestamped file.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Loggers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Experimental diagnostic for the xref write-back spike.
    /// Inspects every external reference in the current drawing and runs a
    /// write-back round-trip through a temporary copy of the referenced file.
    /// Never opens, writes, saves, locks, or marks anything on the real xref files.
    /// </summary>
    public class XrefWriteBackProbeCommand : BaseCommand
    {
        /// <summary>
        /// Serves both as the registered command name and as CommandParameter; no trailing space is
        /// added.
        /// </summary>
        public const string Parameter = "DRT_XREFWRITEBACKPROBE";

        public const string Title = "Xref Write-Back Probe";
        public const string Content = "Debug: report xref resolution and prove the xref source write-back round-trip on a copy.";
        public const string ExpandedContent = "Reports every external reference in the drawing (stored path, resolution status, layer names) and round-trips a sample of xref-resident curves through a temp copy of the referenced DWG to verify handle stability, exclusive open, geometry replay and save. Changes nothing in the real files.";

        /// <summary>
        /// Caps the curves copied per xref: an xref with 12 curves gets 5 sampled, one with 3 gets
        /// all 3.
        /// </summary>
        private const int RoundTripSampleSize = 5;

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        /// <summary>
        /// Empty strings stand for no icon.
        /// </summary>
        public override string CommandLargeIcon => string.Empty;
        public override string CommandSmallIcon => string.Empty;
        public override string CommandParameter => Parameter;

        protected override List<SettingModel> InitializeSettings()
        {
            // Returns a new empty list instead of calling the base, so this command carries none
            // of the base settings.
            return new List<SettingModel>();
        }

        // Prefix for each command must be unique due to the fact that there
        // could be multiple instances LORDETEC running.
        [CommandMethod(Parameter)]
        public void ExecuteXrefWriteBackProbeCommand()
        {
            this.ExecuteCommand();
        }

        protected override void Run(Document doc)
        {
            // The "o" format gives an ISO 8601 round-trip timestamp in UTC. A null doc only
            // empties the name here; the LockDocument call below then throws, and the catch
            // records that as "error".
            var report = new Dictionary<string, object>
            {
                ["probe"] = "xref-write-back",
                ["timestampUtc"] = DateTime.UtcNow.ToString("o"),
                ["drawing"] = doc?.Name ?? string.Empty,
            };

            var xrefs = new List<Dictionary<string, object>>();
            // The report keeps a reference to this list, so entries added later still appear in
            // the serialized output.
            report["xrefs"] = xrefs;

            try
            {
                // Any non-fatal failure to read or convert the variable is stored as a message
                // string in place of the number.
                report["xloadctl"] = Convert.ToInt32(Application.GetSystemVariable("XLOADCTL"));
            }
            catch (Exception ex) when (!IsFatal(ex))
            {
                report["xloadctl"] = $"unavailable: {ex.Message}";
            }

            try
            {
                // Both using declarations end with the try block and are disposed in reverse
                // order, so the transaction closes before the lock is released.
                using var documentLock = doc.LockDocument();
                using var tr = doc.Database.TransactionManager.StartTransaction();

                var blockTable = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in blockTable)
                {
                    var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null) continue;
                    // Only external-reference and overlay definitions go on; layouts and ordinary
                    // blocks are skipped.
                    if (!btr.IsFromExternalReference && !btr.IsFromOverlayReference) continue;

                    xrefs.Add(InspectXref(tr, btr));
                }

                // An exception before this point skips the commit, but the entries already added
                // to xrefs stay in the report.
                tr.Commit();
            }
            catch (Exception ex) when (!IsFatal(ex))
            {
                report["error"] = $"{ex.GetType().Name}: {ex.Message}";
            }

            // Counts whatever entries were gathered, including a partial set after an error.
            report["xrefCount"] = xrefs.Count;
            WriteReport(report);
        }

        /// <summary>
        /// Builds one report entry for an xref block record. Unresolved xrefs return early with
        /// resolved=false. Curve objects collected here are opened in Run's transaction, so they
        /// stay readable through the round-trip call made before returning.
        /// </summary>
        private static Dictionary<string, object> InspectXref(Transaction tr, BlockTableRecord btr)
        {
            var entry = new Dictionary<string, object>
            {
                ["blockName"] = btr.Name,
                ["storedPath"] = btr.PathName ?? string.Empty,
                ["isOverlay"] = btr.IsFromOverlayReference,
                ["xrefStatus"] = btr.XrefStatus.ToString(),
            };

            try
            {
                // False for a blank path and for relative paths such as ..\a.dwg; only rooted
                // paths give true.
                entry["storedPathIsAbsolute"] = !string.IsNullOrWhiteSpace(btr.PathName) && Path.IsPathRooted(btr.PathName);
            }
            catch (Exception ex) when (!IsFatal(ex))
            {
                entry["storedPathIsAbsolute"] = "unknown: " + ex.Message;
            }

            Database xrefDb = null;
            try
            {
                // A failure here is recorded and leaves xrefDb null, which the next check reports
                // as unresolved.
                xrefDb = btr.GetXrefDatabase(false);
            }
            catch (Exception ex) when (!IsFatal(ex))
            {
                entry["xrefDatabaseError"] = ex.Message;
            }

            if (xrefDb == null)
            {
                entry["resolved"] = false;
                return entry;
            }

            entry["resolved"] = true;
            entry["resolvedFile"] = xrefDb.Filename ?? string.Empty;
            entry["originalFileVersion"] = xrefDb.OriginalFileVersion.ToString();
            // True only when the id is both valid and non-null.
            entry["xrefBlockIdValid"] = xrefDb.XrefBlockId.IsValid && !xrefDb.XrefBlockId.IsNull;

            // Layer names (to confirm the piped-name theory) and geometry samples.
            var curves = new List<Curve>();
            // Case-insensitive and sorted, so "Road" and "ROAD" count once, and the 25-name sample
            // below is the first 25 names alphabetically.
            var layerNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (ObjectId entId in btr)
                {
                    // Null, erased or invalid ids are skipped before opening, so
                    // GetObjectId-related failures are kept out of the scan.
                    if (entId.IsNull || entId.IsErased || !entId.IsValid) continue;
                    var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    layerNames.Add(ent.Layer);
                    if (ent is Curve curve) curves.Add(curve);
                }
            }
            catch (Exception ex) when (!IsFatal(ex))
            {
                // Names and curves gathered before the failure are still reported below.
                entry["contentScanError"] = ex.Message;
            }

            entry["curveCount"] = curves.Count;
            entry["layerSample"] = layerNames.Take(25).ToList();
            // Layers that come from an xref carry the xref name joined by '|', e.g. NAME|Layer;
            // this flag records whether any such name occurs.
            entry["anyPipedLayerName"] = layerNames.Any(l => l != null && l.IndexOf('|') >= 0);

            if (curves.Count > 0)
            {
                // Classify one curve to confirm the existing export-exclusion logic.
                var first = curves[0];
                // Only the first curve is classified, and it is checked against the active
                // document's database.
                entry["sampleCurveIsXrefDefinitionCurve"] = BlockExtractReviewGeometryHelper.IsXrefDefinitionCurve(first.ObjectId, Application.DocumentManager.MdiActiveDocument.Database);
            }

            // Temp-copy round-trip on up to N captured handles.
            entry["roundTrip"] = RoundTripThroughFileCopy(xrefDb, curves);

            // The entry now holds path, status, layer, curve and round-trip results.
            return entry;
        }

        // Captures handles from the live xref database, copies the referenced file to a
        // temp location, replays the geometry of each sampled curve in the copy, and
        // saves the copy. Never touches the original referenced file.
        private static Dictionary<string, object> RoundTripThroughFileCopy(Database xrefDb, List<Curve> curves)
        {
            // Keys are added as each stage completes, so a failure leaves only the keys reached
            // plus pass=false and error.
            var result = new Dictionary<string, object>();

            string originalPath = xrefDb.Filename;
            // A blank filename or a file missing from disk skips the round-trip without creating a
            // temp copy.
            if (string.IsNullOrWhiteSpace(originalPath) || !File.Exists(originalPath))
            {
                result["skipped"] = "referenced file not found on disk";
                return result;
            }

            // Snapshot sampled definition curves: handle + type + layer.
            var sample = curves
                .Take(RoundTripSampleSize)
                .Select(c => new
                {
                    Handle = c.Handle.Value,
                    Type = c.GetType().Name,
                    Layer = c.Layer,
                })
                .ToList();

            // Handles are written in hexadecimal, e.g. 255 becomes "FF".
            result["sampledHandles"] = sample
                .Select(h => new Dictionary<string, object>
                {
                    ["handle"] = h.Handle.ToString("X"),
                    ["type"] = h.Type,
                    ["layer"] = h.Layer,
                })
                .ToList();

            // An xref with no curves stops here, after the empty sampledHandles list has already
            // been recorded.
            if (sample.Count == 0)
            {
                result["skipped"] = "no curves in this xref";
                return result;
            }

            // The N format gives 32 hex digits with no hyphens, so each run writes to a distinct
            // file name.
            string tempPath = Path.Combine(Path.GetTempPath(), $"lordetec-xref-probe-{Guid.NewGuid():N}.dwg");
            try
            {
                // Only the copy is opened below; the referenced file is only read by this copy.
                File.Copy(originalPath, tempPath, overwrite: true);

                int resolved = 0;
                int replayed = 0;

                // Creates an empty database with no default drawing and no document attached, to
                // be filled by ReadDwgFile.
                var hostDb = new Database(false, true);
                try
                {
                    // The copy is opened without sharing. CloseInput(true) then loads the whole
                    // file and releases it, which lets SaveAs later write back to the same path.
                    hostDb.ReadDwgFile(tempPath, FileOpenMode.OpenForReadAndWriteNoShare, allowCPConversion: true, password: null);
                    hostDb.CloseInput(true);
                    // Set only after the open succeeds; if the open throws, the key is absent and
                    // the catch sets pass to false.
                    result["exclusiveOpen"] = true;

                    using (var tr = hostDb.TransactionManager.StartTransaction())
                    {
                        foreach (var h in sample)
                        {
                            // Handles captured from the live xref database are looked up in the
                            // copy. Each valid, live match counts as resolved even if it turns out
                            // not to be a curve.
                            var id = hostDb.GetObjectId(false, new Handle(h.Handle), 0);
                            if (!id.IsValid || id.IsNull || id.IsErased) continue;
                            resolved++;

                            // Opened for write because the updater modifies it; a non-curve object
                            // is counted as resolved but not as replayed.
                            var target = tr.GetObject(id, OpenMode.ForWrite) as Curve;
                            if (target == null) continue;

                            // Clone the resolved curve in the copy and replay it through the
                            // geometry updater. The real referenced file stays untouched.
                            var clone = (Curve)target.Clone();
                            try
                            {
                                // Vertex points are collected only for 3D polylines and stay null
                                // for every other curve type.
                                List<Point3d> vertexPoints = null;
                                if (target is Polyline3d polyline3d)
                                {
                                    vertexPoints = LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend.CurveGeometryUpdater.CollectPolyline3dVertexPoints(polyline3d, tr);
                                }

                                bool ok = LORDETEC.Civil3D.Common.Handlers.GeometricalOperations.TrimExtend.CurveGeometryUpdater
                                    .TryReplaceDefinitionCurveFromWorldClone(target, clone, Autodesk.AutoCAD.Geometry.Matrix3d.Identity, tr, null, vertexPoints);
                                if (ok) replayed++;
                            }
                            finally
                            {
                                // The clone is never added to the database, so it is disposed here
                                // whether or not the replay succeeded.
                                clone.Dispose();
                            }
                        }

                        // Commits the replayed edits so the SaveAs below writes them into the
                        // copy.
                        tr.Commit();
                    }

                    // Round-trip save on the COPY only.
                    hostDb.SaveAs(tempPath, hostDb.OriginalFileVersion);
                    // Recorded only if SaveAs succeeded.
                    result["savedVersion"] = hostDb.OriginalFileVersion.ToString();
                }
                finally
                {
                    // Disposed even when reading, replay or saving throws, before the counts are
                    // reported.
                    hostDb.Dispose();
                }

                result["handlesResolvedInFile"] = resolved;
                result["geometryReplayed"] = replayed;
                result["handleStabilityHolds"] = resolved == sample.Count;
                // Passing needs every sampled handle both resolved and replayed: with 5 sampled, 5
                // resolved and 4 replayed, handleStabilityHolds is true but pass is false.
                result["pass"] = resolved == sample.Count && replayed == sample.Count;
            }
            catch (Exception ex) when (!IsFatal(ex))
            {
                result["pass"] = false;
                // In this path the count keys are not written; only pass and the exception type
                // and message are.
                result["error"] = $"{ex.GetType().Name}: {ex.Message}";
            }
            finally
            {
                try
                {
                    // Runs after success or failure; a delete error is stored in the result rather
                    // than thrown.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch (Exception ex) when (!IsFatal(ex))
                {
                    result["tempCleanupError"] = ex.Message;
                }
            }

            return result;
        }

        private static void WriteReport(Dictionary<string, object> report)
        {
            // Serialized once and reused for both the log entry and the file.
            string json = JsonConvert.SerializeObject(report, Formatting.Indented);
            GradingFeatureLinesLogger.Debug(Environment.NewLine + "[Xref Write-Back Probe]" + Environment.NewLine + json + Environment.NewLine);

            // ACADPrefix-independent: write beside the user data logs folder.
            try
            {
                // The report folder is LORDETEC\Civil3D\Logs under the user's local application
                // data folder, created if absent.
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LORDETEC", "Civil3D", "Logs");
                Directory.CreateDirectory(logDir);
                // The name uses local time to the second, and WriteAllText replaces an existing
                // file of that name.
                string reportPath = Path.Combine(logDir, $"xref-writeback-probe-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                File.WriteAllText(reportPath, json);
                GradingFeatureLinesLogger.Debug(Environment.NewLine + $"[Xref Write-Back Probe] report: {reportPath}" + Environment.NewLine);
            }
            catch (Exception ex) when (!IsFatal(ex))
            {
                // A file-write failure is only logged; the report has already gone to the debug
                // log above.
                GradingFeatureLinesLogger.Debug(Environment.NewLine + $"[Xref Write-Back Probe] could not write report file: {ex.Message}" + Environment.NewLine);
            }
        }

        /// <summary>
        /// These exception types are excluded by every catch filter in the class, so they propagate
        /// instead of being written into the report.
        /// </summary>
        private static bool IsFatal(Exception ex) =>
            ex is OutOfMemoryException
            or StackOverflowException
            or AccessViolationException
            or System.Threading.ThreadAbortException;
    }
}
