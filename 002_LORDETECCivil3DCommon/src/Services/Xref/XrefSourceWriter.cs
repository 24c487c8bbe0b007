using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace LORDETEC.Civil3D.Common.Services.Xref;

/// <summary>
/// Writes autofix edits made to lot lines inside attached xrefs into the referenced DWG files, once the host
/// drawing has been saved and the user has agreed.
/// </summary>
/// <remarks>
/// <para>
/// The live xref database is never saved as itself. The writer reads the file on disk into a separate database,
/// replays the recorded curve states into it by handle, and saves that copy over the file in its original version.
/// </para>
/// <para>
/// Every write is preceded by a timestamped copy of the original next to the drawing, so a changed file is never
/// overwritten without one.
/// </para>
/// </remarks>
internal static class XrefSourceWriter
{
    private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

    /// <summary>
    /// One xref whose in-memory database holds edits that are not yet written to its file.
    /// </summary>
    internal sealed class PendingFile
    {
        /// <param name="xrefDatabase">The xref's in-memory database the edits were made in.</param>
        public PendingFile(Database xrefDatabase)
        {
            XrefDatabase = xrefDatabase;
        }

        /// <summary>
        /// The xref's in-memory database. Only read here; the edits are replayed into the file instead.
        /// </summary>
        public Database XrefDatabase { get; }

        /// <summary>The curves this session changed, recorded as the user edited them.</summary>
        public HashSet<ObjectId> CurveIds { get; } = new();

        /// <summary>
        /// Whether the edits are still unwritten; cleared once they have been written into the file.
        /// </summary>
        public bool Dirty { get; set; }
    }

    /// <summary>
    /// A resolved file location for one pending file.
    /// </summary>
    private sealed class Target
    {
        public PendingFile File = null!;
        public string Name = null!;
        public string? Path;
        public string? PathError;
    }

    /// <summary>
    /// Asks the user about, and then writes, the pending edits still waiting in this session.
    /// </summary>
    /// <param name="hostDocument">The document whose save reached its post-save event; messages go to its Editor.</param>
    /// <param name="files">Every file with pending edits.</param>
    public static void WriteAfterHostSave(Document hostDocument, IReadOnlyList<PendingFile> files)
    {
        // Nothing to offer: a null document, a null list or an empty list ends quietly, with no
        // prompt and no log.
        if (hostDocument == null || files == null || files.Count == 0)
        {
            return;
        }

        // Every path is resolved before the prompt so the dialog can show where each file lives,
        // or that it was not found.
        List<Target> targets = files.Select(f => Resolve(hostDocument.Database, f)).ToList();
        if (!AskToWrite(targets))
        {
            // The edits are not lost, and will be offered again on the next host save.
            _logger.LogOperation("XrefSourceWriter.WriteAfterHostSave", "Writing the referenced drawings was declined; the edits stay in this session",
                new System.Collections.Generic.Dictionary<string, object> { ["Files"] = targets.Count });
            return;
        }

        List<string> failures = new();
        foreach (Target target in targets)
        {
            // Each file is written on its own; one failure does not stop the rest, and its Dirty
            // flag stays set so it is offered again.
            if (TryWrite(target, out string? error))
            {
                // Only cleared after a successful write, which is what keeps a failed or declined
                // file pending for the next save.
                target.File.Dirty = false;
                hostDocument.Editor.WriteMessage($"\nAutofix edits written to {target.Path}.");
                continue;
            }

            failures.Add($"{target.Name}: {error}");
            _logger.LogOperation("XrefSourceWriter.WriteAfterHostSave", "Could not write a referenced drawing", new System.Collections.Generic.Dictionary<string, object>
            {
                ["Xref"] = target.Name,
                ["Path"] = target.Path ?? string.Empty,
                ["Error"] = error ?? string.Empty
            });
        }

        // The user consented to changing these drawings and it did not happen, so say so in a dialog rather than
        // only on the command line.
        if (failures.Count > 0)
        {
            MessageBox.Show(
                "These referenced drawings were not changed:\n\n" + string.Join("\n", failures) +
                "\n\nThe autofix edits are still in this session. You will be asked again the next time you save.",
                "LORDETEC - xref edits not written", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static Target Resolve(Database hostDb, PendingFile file)
    {
        // The name falls back to "xref" so a failure message still has a label when the block
        // cannot be read.
        Target target = new() { File = file, Name = "xref" };
        Database source = file.XrefDatabase;
        string? recordedPath = null;
        try
        {
            ObjectId blockId = source.XrefBlockId;
            // Opened on the block id's own database, which may not be the host's.
            using (Transaction tr = blockId.Database.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTableRecord block = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
                target.Name = block.Name;
                recordedPath = block.PathName;
            }

            // Relative and search-path xref paths are resolved the same way AutoCAD resolves them
            // for the host, then made absolute for File checks and messages.
            target.Path = System.IO.Path.GetFullPath(HostApplicationServices.Current.FindFile(recordedPath, hostDb, FindFileHint.XRefDrawing));
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            // Any lookup failure, including a null recorded path, becomes a message instead of an
            // exception; TryWrite reports it without touching the disk.
            target.PathError = $"the referenced drawing could not be found at {recordedPath ?? "its saved path"}. Fix the path in the External References palette.";
        }

        return target;
    }

    private static bool AskToWrite(IReadOnlyList<Target> targets)
    {
        StringBuilder message = new();
        message.AppendLine("Autofix changed lot lines in these referenced drawings:");
        message.AppendLine();
        foreach (Target target in targets)
        {
            message.AppendLine($"  {target.Name}  ({target.Path ?? "path not found"})");
        }

        message.AppendLine();
        message.AppendLine("Write the changes into those files now? Each file is backed up next to itself first.");
        message.AppendLine();
        message.Append("No keeps the changes in this session only; you will be asked again on the next save.");
        // The default button is No, so dismissing the dialog by Enter leaves every file unchanged.
        return MessageBox.Show(message.ToString(), "LORDETEC - write xref edits", MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Backs the file up, then replays the recorded edits into a forked copy of it on disk.
    /// </summary>
    private static bool TryWrite(Target target, out string? error)
    {
        // A path error from Resolve short-circuits every disk check below.
        error = target.PathError;
        if (error != null)
        {
            return false;
        }

        if (!File.Exists(target.Path))
        {
            error = $"the referenced drawing no longer exists at {target.Path}.";
            return false;
        }

        // Checked up front so a read-only file fails with a plain message rather than after the
        // backup has been made.
        if (File.GetAttributes(target.Path!).HasFlag(FileAttributes.ReadOnly))
        {
            error = "the file is read-only.";
            return false;
        }

        Database? source = target.File.XrefDatabase;
        if (source == null || source.IsDisposed)
        {
            error = "the xref was reloaded or detached, so its autofix edits are gone from this session.";
            return false;
        }

        // Curve states are captured from the live database before anything on disk changes, and
        // are all disposed in the finally even when a later step fails.
        Dictionary<Handle, XrefAutofixUndoJournal.CurveState> states = new();
        try
        {
            using (Transaction tr = source.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in target.File.CurveIds)
                {
                    // Erased objects are opened too, so a curve erased in this session still has
                    // its state recorded and replayed.
                    Curve curve = (Curve)tr.GetObject(id, OpenMode.ForRead, true);
                    states[id.Handle] = XrefAutofixUndoJournal.CurveState.Read(curve, tr);
                }
            }

            // The backup happens only after every state was read, and a failed backup stops the
            // write, so the file is never overwritten without one.
            if (!TryBackup(target.Path!, out string? backupError))
            {
                error = $"could not back up the file first ({backupError}).";
                return false;
            }

            return TryReplayIntoFile(target.Path!, states, out error);
        }
        finally
        {
            foreach (XrefAutofixUndoJournal.CurveState state in states.Values)
            {
                state.Dispose();
            }
        }
    }

    /// <summary>
    /// Opens the file fresh on its own <c>Database</c>, replays the recorded edits into it, and saves the result
    /// over it. The live xref database is never what gets saved.
    /// </summary>
    private static bool TryReplayIntoFile(string path, IReadOnlyDictionary<Handle, XrefAutofixUndoJournal.CurveState> states, out string? error)
    {
        error = null;

        using Database fork = new(false, true);
        try
        {
            // NoShare fails while anyone else holds the file, which is why the error text below
            // points at other programs and at XLOADCTL.
            fork.ReadDwgFile(path, FileOpenMode.OpenForReadAndWriteNoShare, allowCPConversion: true, password: null);
            // The input is fully read and the file handle released so SaveAs can then overwrite
            // the same path.
            fork.CloseInput(true);
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            error = $"the file is open in another program or by another user, or XLOADCTL is 1 ({ex.Message}). Close it there, or unload the xref, then save again.";
            return false;
        }

        try
        {
            using (Transaction tr = fork.TransactionManager.StartTransaction())
            {
                foreach (KeyValuePair<Handle, XrefAutofixUndoJournal.CurveState> entry in states)
                {
                    // Handles are stable between the live xref database and its file, so each
                    // recorded curve is found by the same handle in the copy.
                    ObjectId id = fork.GetObjectId(false, entry.Key, 0);
                    Curve? curve = tr.GetObject(id, OpenMode.ForWrite, true) as Curve;
                    // A missing handle or a non-curve object aborts the whole replay; the
                    // transaction is not committed, so nothing is partly applied.
                    if (curve == null || !entry.Value.ApplyTo(curve, tr))
                    {
                        error = $"lot line {entry.Key} is not in the file any more (it was changed outside this session).";
                        return false;
                    }
                }

                tr.Commit();
            }

            // Saved in the file's original DWG version so the write never upgrades the format of
            // the referenced drawing.
            fork.SaveAs(path, fork.OriginalFileVersion);
            return true;
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Keeps a timestamped copy of a file next to it before it is overwritten.
    /// </summary>
    private static bool TryBackup(string path, out string? error)
    {
        error = null;
        try
        {
            string directory = System.IO.Path.GetDirectoryName(path) ?? string.Empty;
            string stem = System.IO.Path.GetFileNameWithoutExtension(path);

            // Local time to the second, invariant culture so the name has no culture-specific
            // digits or separators.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string destination = System.IO.Path.Combine(directory, $"{stem}.lordetec-{stamp}.bak.dwg");

            // Two saves in one second would otherwise collide, and File.Copy then refuses to overwrite the backup.
            for (int copySuffix = 1; File.Exists(destination) && copySuffix < 100; copySuffix++)
            {
                // Suffixes run 1 to 99; if all are taken, File.Copy below throws and the backup
                // fails rather than overwriting an older one.
                destination = System.IO.Path.Combine(directory, $"{stem}.lordetec-{stamp}-{copySuffix.ToString(CultureInfo.InvariantCulture)}.bak.dwg");
            }

            File.Copy(path, destination, overwrite: false);
            _logger.LogOperation("XrefSourceWriter.TryBackup", "Backed up a referenced drawing", new System.Collections.Generic.Dictionary<string, object>
            {
                ["Path"] = path,
                ["Backup"] = destination
            });
            return true;
        }
        catch (Exception ex) when (!ExceptionHelper.IsCriticalException(ex))
        {
            error = ex.Message;
            return false;
        }
    }
}
