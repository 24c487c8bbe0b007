/*
 * Registers the COMBINE_SURFACES command, which asks the user to pick TIN surfaces and a name,
 * then builds one combined surface from them. Run chains the private helpers in order:
 * PromptForSurfaceSelection returns checked surface ids, GetSurfaceNames feeds the log, and
 * PromptForSurfaceName supplies the target name. CreateSurfaceWrappers then turns the ids into
 * SurfaceWrapper objects, which SurfaceUtils.CreateCombinedSurface merges. Each helper catches
 * AutoCAD runtime errors itself and returns a list or null, so Run decides whether to stop by
 * checking counts and null. The command entry point resets the shared progress view before handing
 * off to the base command.
 */
#pragma warning disable S1118

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Commands.Production;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Components;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    public class CombineSurfacesCommand : BaseCommand
    {
        public const string Parameter = "COMBINE_SURFACES ";
        public const string Title = "Combine Surfaces";
        public const string Content = "Combine multiple surfaces into one";
        public const string ExpandedContent = "Select multiple surfaces to combine into a single surface";
        public const string SmallIcon = "Icons/command_smallicon.ico";
        public const string LargeIcon = "Icons/command_largeicon.ico";

        public override string CommandTitle => Title;
        public override string CommandContent => Content;
        public override string CommandExpandedContent => ExpandedContent;
        public override string CommandLargeIcon => LargeIcon;
        public override string CommandSmallIcon => SmallIcon;
        public override string CommandParameter => Parameter;

        protected override void Run(Document doc)
        {
            var ed = doc.Editor;
            try
            {
                GradingFeatureLinesLogger.Debug($"\n=== Starting {GetType().Name} ===\n");
                GradingStateManager.FormTitle = Title;

                // Step 1: Prompt user to select surfaces to combine
                List<ObjectId> selectedSurfaceIds = PromptForSurfaceSelection(ed);
                // At least two surfaces are required. The count is taken after the helper has
                // dropped picked objects that are not TinSurface, and the helper returns an empty
                // list rather than null when the prompt is cancelled or fails.
                if (selectedSurfaceIds == null || selectedSurfaceIds.Count < 2)
                {
                    GradingFeatureLinesLogger.Debug("\nPlease select at least 2 surfaces to combine.\n");
                    return;
                }

                // Get surface names for logging
                var surfaceNames = GetSurfaceNames(doc, selectedSurfaceIds);
                GradingFeatureLinesLogger.Debug($"\nSelected {selectedSurfaceIds.Count} surfaces: {string.Join(", ", surfaceNames)}\n");

                // Step 2: Prompt for combined surface name
                string combinedName = PromptForSurfaceName(ed);
                // Null covers a cancelled prompt, blank input and a prompt error, and all of these
                // end the command quietly with nothing created.
                if (string.IsNullOrWhiteSpace(combinedName))
                {
                    GradingFeatureLinesLogger.Debug("\nCombination cancelled.\n");
                    return;
                }

                // Step 3: Convert ObjectIds to SurfaceWrappers
                var surfaceList = CreateSurfaceWrappers(doc, ed, selectedSurfaceIds);
                // Checked again because surfaces with no triangles are dropped here. For example,
                // picking three surfaces of which two are empty leaves one wrapper, and the
                // command stops.
                if (surfaceList == null || surfaceList.Count < 2)
                {
                    GradingFeatureLinesLogger.Debug("\nError: Could not create surface wrappers from selected surfaces.\n");
                    return;
                }

                GradingFeatureLinesLogger.Debug($"\nCombining {surfaceList.Count} surfaces...\n");

                // Step 4: Combine the surfaces
                try
                {
                    // Returns both the wrapper and the new object's id; success needs a non-null
                    // wrapper together with a non-null id.
                    var (combinedSurfaceWrapper, combinedSurfaceId) = SurfaceUtils.CreateCombinedSurface(surfaceList, combinedName);
                    
                    if (combinedSurfaceWrapper != null && !combinedSurfaceId.IsNull)
                    {
                        ed.WriteMessage($"\nSuccessfully created combined surface: '{combinedName}'\n");
                        GradingFeatureLinesLogger.Debug($"Combined surface ObjectId: {combinedSurfaceId.Handle}\n");
                    }
                    else
                    {
                        GradingFeatureLinesLogger.Debug("\nError: Failed to create combined surface.\n");
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    GradingFeatureLinesLogger.Debug($"\nError combining surfaces: {ex.Message}\n");
                    // The error is logged here and rethrown, so the outer catch logs it a second
                    // time before it leaves Run.
                    throw;
                }

                GradingFeatureLinesLogger.Debug($"\n=== {GetType().Name} Completed ===\n");
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError in {GetType().Name}: {ex.Message}\n");
                throw;
            }
        }

        /// <summary>
        /// Prompts the user to select multiple surfaces to combine.
        /// </summary>
        private List<ObjectId> PromptForSurfaceSelection(Editor editor)
        {
            // The result list is never null; it stays empty on cancel, on any other non-OK status,
            // or on an error before the first pick is read.
            var selectedSurfaceIds = new List<ObjectId>();

            try
            {
                // Create selection filter for TIN surfaces
                var filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "AECC_TIN_SURFACE")
                });

                // Configure selection options
                var options = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect surfaces to combine: ",
                    AllowDuplicates = false,
                    SingleOnly = false,
                    SinglePickInSpace = false
                };

                // Prompt user to select surfaces
                var result = editor.GetSelection(options, filter);
                if (result.Status == PromptStatus.OK)
                {
                    // Get ObjectIds of selected surfaces
                    foreach (SelectedObject selectedObject in result.Value)
                    {
                        if (selectedObject != null && selectedObject.ObjectId.IsValid)
                        {
                            // Validate that it's a surface
                            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = editor.Document.TransactionManager.StartTransaction())
                            {
                                var obj = tr.GetObject(selectedObject.ObjectId, OpenMode.ForRead);
                                if (obj is TinSurface)
                                {
                                    selectedSurfaceIds.Add(selectedObject.ObjectId);
                                }
                                tr.Commit();
                            }
                        }
                    }
                }
                else if (result.Status == PromptStatus.Cancel)
                {
                    GradingFeatureLinesLogger.Debug("\nSelection cancelled.\n");
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError during surface selection: {ex.Message}\n");
            }

            return selectedSurfaceIds;
        }

        /// <summary>
        /// Gets surface names for the given ObjectIds.
        /// </summary>
        private List<string> GetSurfaceNames(Document doc, List<ObjectId> surfaceIds)
        {
            var names = new List<string>();

            try
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    foreach (var surfaceId in surfaceIds)
                    {
                        if (surfaceId.IsValid)
                        {
                            var surface = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                            if (surface != null)
                            {
                                // A surface with a null Name is listed as Unnamed.
                                names.Add(surface.Name ?? "Unnamed");
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // If we can't get names, just use generic names
                for (int i = 0; i < surfaceIds.Count; i++)
                {
                    names.Add($"Surface {i + 1}");
                }
            }

            return names;
        }

        /// <summary>
        /// Prompts the user to enter a name for the combined surface.
        /// </summary>
        private string PromptForSurfaceName(Editor editor)
        {
            try
            {
                var options = new PromptStringOptions("\nEnter name for combined surface: ")
                {
                    AllowSpaces = true,
                    DefaultValue = "Combined_Surface"
                };

                var result = editor.GetString(options);
                // Whitespace-only input is treated like a cancel and yields null.
                if (result.Status == PromptStatus.OK && !string.IsNullOrWhiteSpace(result.StringResult))
                {
                    return result.StringResult;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError prompting for surface name: {ex.Message}\n");
            }

            return null;
        }

        /// <summary>
        /// Creates SurfaceWrapper objects from ObjectIds.
        /// </summary>
        private List<SurfaceWrapper> CreateSurfaceWrappers(Document doc, Editor editor, List<ObjectId> surfaceIds)
        {
            var surfaceList = new List<SurfaceWrapper>();

            try
            {
                // All surfaces are opened in one transaction that is committed once after the
                // loop, and each wrapper is built while that transaction is still open.
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    foreach (var surfaceId in surfaceIds)
                    {
                        if (surfaceId.IsValid)
                        {
                            var surface = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                            if (surface != null)
                            {
                                // Check if surface has triangles
                                if (surface.Triangles.Count > 0)
                                {
                                    surfaceList.Add(new SurfaceWrapper(surface));
                                }
                                else
                                {
                                    GradingFeatureLinesLogger.Debug($"\nWarning: Surface '{surface.Name}' has no triangles and will be skipped.\n");
                                }
                            }
                        }
                    }
                    tr.Commit();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // On an error the wrappers built before it are returned, and the count check in
                // Run decides whether that is enough to go on.
                GradingFeatureLinesLogger.Debug($"\nError creating surface wrappers: {ex.Message}\n");
            }

            return surfaceList;
        }

        [CommandMethod("COMBINE_SURFACES")]
        public void ExecuteCombineSurfacesCommand()
        {
            // Same start-up sequence as CHECK_NODES: create or reuse the shared progress view,
            // show the palette, reset progress on the dispatcher thread, then hand off to the base
            // command.
            if (ProgressProcess.Instance == null)
            {
                ProgressProcess.Instance = new ProgressProcess();
            }

            // Show Progress Palette
            PaletteSetServices.ShowProgressPalette(global::Core.WebSocketTask.Progress.Name, ProgressProcess.Instance, false);

            if (ProgressProcess.Instance?.Dispatcher?.CheckAccess() == false)
            {
                ProgressProcess.Instance.Dispatcher.Invoke(() =>
                {
                    ProgressProcess.Instance.ResetProgress();
                });
            }
            else
            {
                ProgressProcess.Instance?.ResetProgress();
            }

            ExecuteCommand();
        }
    }
}
