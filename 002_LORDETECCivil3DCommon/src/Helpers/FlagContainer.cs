/*
 * Keeps a review flag as a red circle plus a red text label in the active drawing's current space,
 * and remembers both entities by handle string so later calls can move, retext or erase them as a
 * unit. IsCreated and IsDisposed gate the operations: CreateFlag succeeds once, the update methods
 * need IsCreated, and the delete methods return early when the flag is not created or is disposed.
 * Deletion hands both handles to ObjectEraser in one call, asynchronously or inline, while label
 * events for those handles are suppressed. SetRestoredIds reattaches an instance to existing
 * entities, and the three result classes report each outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Resolvers;

namespace LORDETEC.Civil3D.Common.Helpers
{
    /// <summary>
    /// Container for flag geometry (circle) and its associated text.
    /// Provides atomic creation and deletion of both components to ensure consistency.
    /// </summary>
    public class FlagContainer : IDisposable
    {
        // Logger instance
        private static readonly GradingFeatureLinesLogger _logger = GradingFeatureLinesLogger.Instance;

        /// <summary>
        /// Unique identifier for the flag geometry (circle)
        /// </summary>
        public string FlagId { get; private set; }

        /// <summary>
        /// Unique identifier for the flag text
        /// </summary>
        public string TextId { get; private set; }

        /// <summary>
        /// Position where the flag is located
        /// </summary>
        public Point3d Position { get; private set; }

        /// <summary>
        /// Text content of the flag
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Indicates if the flag has been created in the database
        /// </summary>
        public bool IsCreated { get; private set; }

        /// <summary>
        /// Indicates if the flag has been deleted from the database
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Handle ID of the edge wrapper this flag is associated with (if any)
        /// </summary>
        public string EdgeWrapperHandleId { get; private set; }

        /// <summary>
        /// Position of the edge endpoint this flag is anchored to (if any)
        /// </summary>
        public Point3d EdgeEndpoint { get; private set; }

        /// <summary>
        /// Creates a new FlagContainer instance
        /// </summary>
        /// <param name="text">Text content for the flag</param>
        /// <param name="position">Position for the flag in model space</param>
        /// <param name="edgeWrapperHandleId">Handle ID of the edge wrapper this flag belongs to</param>
        /// <param name="edgeEndpoint">Endpoint position this flag is anchored to</param>
        public FlagContainer(string text, Point3d position, string edgeWrapperHandleId = null, Point3d? edgeEndpoint = null)
        {
            // A new container refers to no entities: FlagId and TextId stay null until CreateFlag
            // or SetRestoredIds assigns them.
            Text = text;
            Position = position;
            EdgeWrapperHandleId = edgeWrapperHandleId;
            // Without an endpoint the anchor defaults to the origin, so UpdateFromEdgeChange would
            // then measure its offset from (0,0,0).
            EdgeEndpoint = edgeEndpoint ?? Point3d.Origin;
            IsCreated = false;
            IsDisposed = false;
        }

        /// <summary>
        /// Gets the component IDs that make up this flag container
        /// </summary>
        /// <returns>List of component IDs</returns>
        public IEnumerable<string> GetComponentIds()
        {
            // Yields the flag handle first and the text handle second, skipping any that is null
            // or empty; before creation or restoration it yields nothing.
            if (!string.IsNullOrEmpty(FlagId))
                yield return FlagId;

            if (!string.IsNullOrEmpty(TextId))
                yield return TextId;
        }

        /// <summary>
        /// Records that the entities are already gone without erasing anything. The handles are
        /// kept, so GetComponentIds still yields them, and afterwards the delete methods return
        /// early at the not-created check.
        /// </summary>
        public void MarkDeletedAfterExternalErase()
        {
            IsCreated = false;
            IsDisposed = true;
        }

        /// <summary>
        /// Creates the flag geometry and text in a single transaction
        /// </summary>
        /// <returns>Result indicating success and component IDs</returns>
        public FlagCreationResult CreateFlag()
        {
            // A second call creates no new entities and reports failure, echoing the handles of
            // the existing ones.
            if (IsCreated)
            {
                return new FlagCreationResult
                {
                    Success = false,
                    ErrorMessage = "Flag container already created",
                    FlagId = FlagId,
                    TextId = TextId
                };
            }

            try
            {
                _logger.LogOperation("FlagContainer.CreateFlag", "Creating flag container with geometry and text", new Dictionary<string, object>
                {
                    { "Position", Position.ToString() },
                    { "Text", Text },
                    { "EdgeWrapperHandleId", EdgeWrapperHandleId ?? "null" }
                });

                // The transaction is opened on whichever document is active at call time, and the
                // new entities are registered with that document's top transaction.
                using (var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "CreateFlag"))
                {
                    // Get transaction context
                    var dbTransaction = DocumentManager.ActiveDocument.TransactionManager.TopTransaction;
                    // CurrentSpaceId is the space currently active in that drawing; it is opened
                    // for write so both entities can be appended to it.
                    var blockTable = (BlockTableRecord)DocumentManager.ActiveDocument.Database.CurrentSpaceId.GetObject(OpenMode.ForWrite);

                    // Create the flag circle
                    var flagCircle = new Circle(Position, Vector3d.ZAxis, 2.0); // 2.0 unit radius
                    // Radius 2.0 drawing units, centred on Position in the plane whose normal is
                    // the Z axis.
                    flagCircle.ColorIndex = 1; // Red
                    flagCircle.Layer = "CFB-FLAGS"; // Add to flag layer

                    blockTable.AppendEntity(flagCircle);
                    dbTransaction.AddNewlyCreatedDBObject(flagCircle, true);
                    // The handle is read after AppendEntity because an entity has no database
                    // handle until it has been added.
                    FlagId = flagCircle.ObjectId.Handle.ToString();

                    // Create the text slightly offset from flag position
                    var textPosition = new Point3d(Position.X + 3.0, Position.Y + 1.0, Position.Z);
                    // The label sits 3 units right of and 1 unit above the circle centre, so a
                    // flag at (10, 20, 0) gets its text at (13, 21, 0). UpdatePosition repeats
                    // this offset.
                    var flagText = new DBText();
                    flagText.Position = textPosition;
                    flagText.TextString = Text;
                    // Text height 1.5 against a circle radius of 2.0; both entities use colour
                    // index 1 but go on separate layers.
                    flagText.Height = 1.5; // Larger text size
                    flagText.ColorIndex = 1; // Red
                    flagText.Layer = "CFB-FLAGS-TEXT"; // Add to flag text layer

                    blockTable.AppendEntity(flagText);
                    dbTransaction.AddNewlyCreatedDBObject(flagText, true);
                    TextId = flagText.ObjectId.Handle.ToString();

                    IsCreated = true;

                    _logger.LogOperation("FlagContainer.CreateFlag", "Successfully created flag container", new Dictionary<string, object>
                    {
                        { "FlagId", FlagId },
                        { "TextId", TextId },
                        { "Position", Position.ToString() },
                        { "Text", Text }
                    });

                    // Complete is reached only after both entities are appended and both handles
                    // stored; an exception before this point skips it and reaches the catch.
                    transaction.Complete();

                    return new FlagCreationResult
                    {
                        Success = true,
                        FlagId = FlagId,
                        TextId = TextId,
                        Position = Position
                    };
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError("FlagContainer.CreateFlag", "Error creating flag container", ex, new Dictionary<string, object>
                {
                    { "Position", Position.ToString() },
                    { "Text", Text }
                });

                // The failure result carries only the error message: no handles and no position.
                return new FlagCreationResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Updates the flag position and text position
        /// </summary>
        /// <param name="newPosition">New position for the flag</param>
        /// <param name="newEdgeEndpoint">New edge endpoint position (optional)</param>
        /// <returns>Result indicating success</returns>
        public FlagUpdateResult UpdatePosition(Point3d newPosition, Point3d? newEdgeEndpoint = null)
        {
            // A position can only be moved once entities exist; the stored Position is left
            // untouched on this path.
            if (!IsCreated)
            {
                return new FlagUpdateResult
                {
                    Success = false,
                    ErrorMessage = "Flag container not created yet"
                };
            }

            try
            {
                _logger.LogOperation("FlagContainer.UpdatePosition", "Updating flag container position", new Dictionary<string, object>
                {
                    { "OldPosition", Position.ToString() },
                    { "NewPosition", newPosition.ToString() },
                    { "FlagId", FlagId },
                    { "TextId", TextId }
                });

                using (var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "UpdatePosition"))
                {
                    var dbTransaction = DocumentManager.ActiveDocument.TransactionManager.TopTransaction;

                    // Update flag geometry position (handle both Circle and MLeader types)
                    ObjectHelpers.WithObjectByHandle<DBObject>(FlagId, OpenMode.ForWrite, (DBObject flagObj) =>
                    {
                        // The flag object is opened as a plain DBObject so that either a Circle or
                        // an MLeader can be handled. A circle moves by resetting its centre, and
                        // an object of any other type is left as it is.
                        if (flagObj is Circle flagCircle)
                        {
                            flagCircle.Center = newPosition;
                        }
                        else if (flagObj is MLeader mleader)
                        {
                            // For MLeader objects, the text is moved by replacing its MText
                            using (var mtext = mleader.MText)
                            {
                                // Only contents, text height and attachment carry over to the
                                // replacement; every other MText setting takes the new object's
                                // default. If the leader has no text, nothing about the leader
                                // moves.
                                if (mtext != null)
                                {
                                    // Create a new MText with updated position and copy properties
                                    var updatedMText = new MText();
                                    updatedMText.Contents = mtext.Contents;
                                    updatedMText.Location = newPosition;
                                    updatedMText.TextHeight = mtext.TextHeight;
                                    updatedMText.Attachment = mtext.Attachment;

                                    // Replace the existing MText
                                    mleader.MText = updatedMText;
                                }
                            }
                        }
                    });

                    // Update text position (slightly offset from new flag position)
                    ObjectHelpers.WithObjectByHandle<DBText>(TextId, OpenMode.ForWrite, (DBText flagText) =>
                    {
                        // Uses the same offset as CreateFlag: moving the flag to (5, 5, 0) puts
                        // the text at (8, 6, 0). The text is edited independently of the flag
                        // object, so it moves even when the flag is an MLeader.
                        var newTextPosition = new Point3d(newPosition.X + 3.0, newPosition.Y + 1.0, newPosition.Z);
                        flagText.Position = newTextPosition;
                    });

                    // The stored Position changes only after both object edits have returned
                    // without throwing. EdgeEndpoint keeps its old value unless a new one is
                    // supplied.
                    Position = newPosition;
                    if (newEdgeEndpoint.HasValue)
                    {
                        EdgeEndpoint = newEdgeEndpoint.Value;
                    }

                    _logger.LogOperation("FlagContainer.UpdatePosition", "Successfully updated flag container position", new Dictionary<string, object>
                    {
                        { "NewPosition", Position.ToString() },
                        { "FlagId", FlagId },
                        { "TextId", TextId }
                    });

                    transaction.Complete();
                    // NewPosition echoes the position just stored.
                    return new FlagUpdateResult { Success = true, NewPosition = Position };
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError("FlagContainer.UpdatePosition", "Error updating flag container position", ex, new Dictionary<string, object>
                {
                    { "FlagId", FlagId },
                    { "TextId", TextId },
                    { "NewPosition", newPosition.ToString() }
                });

                return new FlagUpdateResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Updates the text content of the flag
        /// </summary>
        /// <param name="newText">New text content</param>
        /// <returns>Result indicating success</returns>
        public FlagUpdateResult UpdateText(string newText)
        {
            if (!IsCreated)
            {
                return new FlagUpdateResult
                {
                    Success = false,
                    ErrorMessage = "Flag container not created yet"
                };
            }

            try
            {
                // Only the text entity is edited; the circle or leader is not touched by a text
                // change.
                using (var transaction = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "UpdateText"))
                {
                    // Update text content
                    bool textUpdated = ObjectHelpers.WithObjectByHandle<DBText>(TextId, OpenMode.ForWrite, (DBText flagText) =>
                    {
                        flagText.TextString = newText;
                    });

                    // textUpdated is the boolean returned by WithObjectByHandle. The cached Text
                    // changes only when it is true, so on the failure branch Text still holds the
                    // previous string.
                    if (textUpdated)
                    {
                        Text = newText;
                        _logger.LogOperation("FlagContainer.UpdateText", "Successfully updated flag text", new Dictionary<string, object>
                        {
                            { "TextId", TextId },
                            { "NewText", newText }
                        });
                        transaction.Complete();
                        return new FlagUpdateResult { Success = true };
                    }
                    else
                    {
                        transaction.Complete(); // Complete transaction even when returning early
                        return new FlagUpdateResult
                        {
                            Success = false,
                            ErrorMessage = "Text object not found or invalid"
                        };
                    }
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError("FlagContainer.UpdateText", "Error updating flag text", ex, new Dictionary<string, object>
                {
                    { "TextId", TextId },
                    { "NewText", newText }
                });

                return new FlagUpdateResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Deletes both flag geometry and text atomically in a single transaction
        /// </summary>
        /// <returns>Result indicating success of both deletions</returns>
        public async Task<FlagDeletionResult> DeleteFlag(
            Action beforeEraseCallback = null,
            ObjectEraser.EraseTraceObserver traceObserver = null,
            System.Collections.Generic.Dictionary<string, object> traceMetadata = null,
            bool executeInlineOnCurrentThread = false)
        {
            // With the inline flag set, all the work goes to DeleteFlagInline and nothing here is
            // awaited. On the path below the flag is therefore always false when passed on to
            // EraseObjectsAsync.
            if (executeInlineOnCurrentThread)
            {
                return DeleteFlagInline(beforeEraseCallback, traceObserver, traceMetadata);
            }

            // A flag that was never created, or was already deleted, reports success without
            // erasing anything, so repeated calls keep reporting success. Dispose also sets
            // IsDisposed, so a disposed container erases nothing here.
            if (!IsCreated)
            {
                return new FlagDeletionResult { Success = true, Message = "Flag container was not created" };
            }

            if (IsDisposed)
            {
                return new FlagDeletionResult { Success = true, Message = "Flag container already disposed" };
            }

            try
            {
                // totalStopwatch spans logging, handle collection and the erase. It is reported as
                // flag_container_total_ms.
                var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
                _logger.LogOperation("FlagContainer.DeleteFlag", "Starting atomic deletion of flag container (geometry and text)", new Dictionary<string, object>
                {
                    { "FlagId", FlagId },
                    { "TextId", TextId }
                });

                // Create a single EraseOperation with all handle IDs
                var idsToDelete = new List<string>();

                // Add flag geometry ID if not null/empty
                if (!string.IsNullOrEmpty(FlagId))
                {
                    // Handles are collected flag first, text second. An empty handle is left out
                    // instead of failing the delete, so a flag with only a text handle still has
                    // its text erased.
                    idsToDelete.Add(FlagId);
                    _logger.LogOperation("FlagContainer.DeleteFlag", "Added flag geometry ID to deletion list", new Dictionary<string, object>
                    {
                        { "FlagId", FlagId }
                    });
                }
                else
                {
                    _logger.LogOperation("FlagContainer.DeleteFlag", "No flag geometry ID to delete", new Dictionary<string, object>
                    {
                        { "FlagId", "null/empty" }
                    });
                }

                // Add text ID if not null/empty
                if (!string.IsNullOrEmpty(TextId))
                {
                    idsToDelete.Add(TextId);
                    _logger.LogOperation("FlagContainer.DeleteFlag", "Added text ID to deletion list", new Dictionary<string, object>
                    {
                        { "TextId", TextId }
                    });
                }
                else
                {
                    _logger.LogOperation("FlagContainer.DeleteFlag", "No text ID to delete", new Dictionary<string, object>
                    {
                        { "TextId", "null/empty" }
                    });
                }

                // Observe the collected component IDs up front.
                traceObserver?.Invoke(
                    "flag_cleanup_flag_container_collect_complete",
                    outcome: "collected",
                    metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                    {
                        { "component_count", idsToDelete.Count },
                        { "has_flag_geometry", !string.IsNullOrEmpty(FlagId) },
                        { "has_text", !string.IsNullOrEmpty(TextId) }
                    }));

                // If we have at least one component to delete, perform the erase operation
                if (idsToDelete.Count == 0)
                {
                    // Reached when the flag counts as created but both handles are empty, for
                    // example after SetRestoredIds with empty strings. The container is closed out
                    // and both parts are reported deleted, although no erase ran.
                    _logger.LogOperation("FlagContainer.DeleteFlag", "No flag components to delete - considering successful", new Dictionary<string, object>
                    {
                        { "FlagId", FlagId ?? "null" },
                        { "TextId", TextId ?? "null" }
                    });

                    // Mark as deleted since there was nothing to delete
                    IsCreated = false;
                    IsDisposed = true;

                    return new FlagDeletionResult
                    {
                        Success = true,
                        FlagDeleted = true,
                        TextDeleted = true,
                        Message = "No components to delete"
                    };
                }

                // eraseStopwatch covers only the erase call, and its time is reported as
                // durationMs on the completion event.
                var eraseStopwatch = System.Diagnostics.Stopwatch.StartNew();
                ObjectEraser.EraseResult result;
                // The suppression scope returned for exactly these handles stays open until the
                // awaited erase completes, so it covers the whole erase.
                using (LORDETEC.Civil3D.Common.Handlers.LabelObjectEventMonitor.SuppressLabelEventsForHandles(
                    idsToDelete,
                    reason: "review_flag_container_delete"))
                {
                    // Both handles go to one EraseObjectsAsync call, so flag and text share a
                    // single result. beforeEraseCallback and the trace arguments are passed
                    // through unchanged.
                    result = await ObjectEraser.EraseObjectsAsync(
                        idsToDelete,
                        beforeEraseCallback,
                        traceObserver: traceObserver,
                        traceMetadata: traceMetadata,
                        executeInlineOnCurrentThread: executeInlineOnCurrentThread);
                }
                eraseStopwatch.Stop();
                totalStopwatch.Stop();

                // Observe the atomic flag cleanup completion as its own CAD group.
                traceObserver?.Invoke(
                    "flag_cleanup_flag_container_delete_complete",
                    durationMs: eraseStopwatch.ElapsedMilliseconds,
                    outcome: result.Success ? "completed" : "failed",
                    metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                    {
                        { "component_count", idsToDelete.Count },
                        { "flag_container_total_ms", totalStopwatch.ElapsedMilliseconds },
                        { "error_message", result.ErrorMessage ?? string.Empty }
                    }));

                _logger.LogOperation("FlagContainer.DeleteFlag", "Atomic flag container deletion completed", new Dictionary<string, object>
                {
                    { "ComponentCount", idsToDelete.Count },
                    { "Success", result.Success },
                    { "ErrorMessage", result.ErrorMessage ?? "none" },
                    { "FlagId", FlagId ?? "null" },
                    { "TextId", TextId ?? "null" }
                });

                // Mark as disposed only if deletion was successful
                if (result.Success)
                {
                    // The state flips only on success. After a failed erase, IsCreated stays true
                    // and IsDisposed false, so calling DeleteFlag again retries with the same
                    // handles.
                    IsCreated = false;
                    IsDisposed = true;
                }

                // All per-part fields come from the single erase result. On success a part counts
                // as deleted only if it had a handle, so a text-only flag reports FlagDeleted
                // false. On failure the same error is copied to both FlagError and TextError.
                return new FlagDeletionResult
                {
                    Success = result.Success,
                    FlagDeleted = result.Success && !string.IsNullOrEmpty(FlagId),  // Only attempted if ID exists
                    TextDeleted = result.Success && !string.IsNullOrEmpty(TextId),     // Only attempted if ID exists
                    FlagError = result.Success ? null : result.ErrorMessage,
                    TextError = result.Success ? null : result.ErrorMessage,
                    Message = result.Success ?
                        $"Both flag and text deleted atomically in single undo operation" :
                        $"Atomic deletion failed: {result.ErrorMessage}"
                };
            }
            catch (System.Exception ex)
            {
                // The fault event gets the caller's metadata without merged extras. The lifecycle
                // flags stay as they were, so a later call tries again.
                traceObserver?.Invoke(
                    "flag_cleanup_flag_container_fault",
                    outcome: "faulted",
                    exception: ex,
                    metadata: traceMetadata);

                _logger.LogError("FlagContainer.DeleteFlag", "Error during atomic flag container deletion", ex, new Dictionary<string, object>
                {
                    { "FlagId", FlagId },
                    { "TextId", TextId }
                });

                return new FlagDeletionResult
                {
                    Success = false,
                    Message = $"Exception during atomic deletion: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Synchronous twin of DeleteFlag, with the same guards, handle collection, trace events,
        /// state changes and result shape. It erases through EraseObjectsInline on the calling
        /// thread and tags the label suppression with its own reason.
        /// </summary>
        public FlagDeletionResult DeleteFlagInline(
            Action beforeEraseCallback = null,
            ObjectEraser.EraseTraceObserver traceObserver = null,
            System.Collections.Generic.Dictionary<string, object> traceMetadata = null)
        {
            if (!IsCreated)
            {
                return new FlagDeletionResult { Success = true, Message = "Flag container was not created" };
            }

            if (IsDisposed)
            {
                return new FlagDeletionResult { Success = true, Message = "Flag container already disposed" };
            }

            try
            {
                var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
                _logger.LogOperation("FlagContainer.DeleteFlagInline", "Starting atomic deletion of flag container (geometry and text) on the current application thread", new Dictionary<string, object>
                {
                    { "FlagId", FlagId },
                    { "TextId", TextId }
                });

                var idsToDelete = new List<string>();

                if (!string.IsNullOrEmpty(FlagId))
                {
                    idsToDelete.Add(FlagId);
                    _logger.LogOperation("FlagContainer.DeleteFlagInline", "Added flag geometry ID to deletion list", new Dictionary<string, object>
                    {
                        { "FlagId", FlagId }
                    });
                }
                else
                {
                    _logger.LogOperation("FlagContainer.DeleteFlagInline", "No flag geometry ID to delete", new Dictionary<string, object>
                    {
                        { "FlagId", "null/empty" }
                    });
                }

                if (!string.IsNullOrEmpty(TextId))
                {
                    idsToDelete.Add(TextId);
                    _logger.LogOperation("FlagContainer.DeleteFlagInline", "Added text ID to deletion list", new Dictionary<string, object>
                    {
                        { "TextId", TextId }
                    });
                }
                else
                {
                    _logger.LogOperation("FlagContainer.DeleteFlagInline", "No text ID to delete", new Dictionary<string, object>
                    {
                        { "TextId", "null/empty" }
                    });
                }

                traceObserver?.Invoke(
                    "flag_cleanup_flag_container_collect_complete",
                    outcome: "collected",
                    metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                    {
                        { "component_count", idsToDelete.Count },
                        { "has_flag_geometry", !string.IsNullOrEmpty(FlagId) },
                        { "has_text", !string.IsNullOrEmpty(TextId) }
                    }));

                if (idsToDelete.Count == 0)
                {
                    _logger.LogOperation("FlagContainer.DeleteFlagInline", "No flag components to delete - considering successful", new Dictionary<string, object>
                    {
                        { "FlagId", FlagId ?? "null" },
                        { "TextId", TextId ?? "null" }
                    });

                    IsCreated = false;
                    IsDisposed = true;

                    return new FlagDeletionResult
                    {
                        Success = true,
                        FlagDeleted = true,
                        TextDeleted = true,
                        Message = "No components to delete"
                    };
                }

                var eraseStopwatch = System.Diagnostics.Stopwatch.StartNew();
                ObjectEraser.EraseResult result;
                using (LORDETEC.Civil3D.Common.Handlers.LabelObjectEventMonitor.SuppressLabelEventsForHandles(
                    idsToDelete,
                    reason: "review_flag_container_delete_inline"))
                {
                    // The erase call is synchronous, so no await happens inside the suppression
                    // scope; it closes as soon as this call returns.
                    result = ObjectEraser.EraseObjectsInline(
                        idsToDelete,
                        beforeEraseCallback,
                        traceObserver,
                        traceMetadata);
                }
                eraseStopwatch.Stop();
                totalStopwatch.Stop();

                traceObserver?.Invoke(
                    "flag_cleanup_flag_container_delete_complete",
                    durationMs: eraseStopwatch.ElapsedMilliseconds,
                    outcome: result.Success ? "completed" : "failed",
                    metadata: MergeTraceMetadata(traceMetadata, new Dictionary<string, object>
                    {
                        { "component_count", idsToDelete.Count },
                        { "flag_container_total_ms", totalStopwatch.ElapsedMilliseconds },
                        { "error_message", result.ErrorMessage ?? string.Empty }
                    }));

                _logger.LogOperation("FlagContainer.DeleteFlagInline", "Atomic flag container deletion completed on the current application thread", new Dictionary<string, object>
                {
                    { "ComponentCount", idsToDelete.Count },
                    { "Success", result.Success },
                    { "ErrorMessage", result.ErrorMessage ?? "none" },
                    { "FlagId", FlagId ?? "null" },
                    { "TextId", TextId ?? "null" }
                });

                if (result.Success)
                {
                    // As in DeleteFlag, a failed erase leaves the container created so the call
                    // can be repeated.
                    IsCreated = false;
                    IsDisposed = true;
                }

                return new FlagDeletionResult
                {
                    Success = result.Success,
                    FlagDeleted = result.Success && !string.IsNullOrEmpty(FlagId),
                    TextDeleted = result.Success && !string.IsNullOrEmpty(TextId),
                    FlagError = result.Success ? null : result.ErrorMessage,
                    TextError = result.Success ? null : result.ErrorMessage,
                    Message = result.Success
                        ? "Both flag and text deleted atomically in one inline application-thread operation"
                        : $"Atomic deletion failed: {result.ErrorMessage}"
                };
            }
            catch (System.Exception ex)
            {
                traceObserver?.Invoke(
                    "flag_cleanup_flag_container_fault",
                    outcome: "faulted",
                    exception: ex,
                    metadata: traceMetadata);

                _logger.LogError("FlagContainer.DeleteFlagInline", "Error during atomic flag container deletion", ex, new Dictionary<string, object>
                {
                    { "FlagId", FlagId },
                    { "TextId", TextId }
                });

                return new FlagDeletionResult
                {
                    Success = false,
                    Message = $"Exception during atomic deletion: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Builds the metadata for one trace event: caller keys first, then the event's own keys,
        /// which win on a clash. Keys compare case-insensitively. Returns null when both inputs are
        /// null or empty.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> MergeTraceMetadata(
            System.Collections.Generic.Dictionary<string, object> baseMetadata,
            System.Collections.Generic.Dictionary<string, object> extras)
        {
            if ((baseMetadata == null || baseMetadata.Count == 0)
                && (extras == null || extras.Count == 0))
            {
                return null;
            }

            // Example: base {Phase: a} and extras {phase: b} give one entry keyed "Phase" with
            // value b. Setting an existing key through the indexer replaces the value but keeps
            // the stored key text.
            var merged = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

            // The inputs are only read and a fresh dictionary is returned, so the caller's
            // traceMetadata stays the same across the several events of one delete.
            if (baseMetadata != null)
            {
                foreach (var kvp in baseMetadata)
                {
                    merged[kvp.Key] = kvp.Value;
                }
            }

            if (extras != null)
            {
                foreach (var kvp in extras)
                {
                    merged[kvp.Key] = kvp.Value;
                }
            }

            return merged;
        }

        /// <summary>
        /// Sets the flag IDs after restoration (used during rehydration)
        /// </summary>
        /// <param name="flagId">Restored flag geometry ID</param>
        /// <param name="textId">Restored text ID</param>
        internal void SetRestoredIds(string flagId, string textId)
        {
            // Marks the container live again even after a delete or Dispose, so the update and
            // delete methods will act on these handles. The handles are not checked here; IsValid
            // can check them afterwards.
            FlagId = flagId;
            TextId = textId;
            IsCreated = true;
            IsDisposed = false;

            _logger.LogOperation("FlagContainer.SetRestoredIds", "Flag container IDs set for restored objects", new Dictionary<string, object>
            {
                { "FlagId", flagId },
                { "TextId", textId }
            });
        }

        /// <summary>
        /// Validates the current state of the flag container
        /// </summary>
        /// <returns>True if both components exist and are valid</returns>
        public bool IsValid()
        {
            // Only a created, undisposed container can be valid.
            if (!IsCreated || IsDisposed)
                return false;

            try
            {
                // Validate each component individually - skip if ID is null/empty
                bool flagValid = string.IsNullOrEmpty(FlagId) || ObjectHelpers.TryGetObjectIdFromHandle(FlagId, out ObjectId flagId);

                bool textValid = string.IsNullOrEmpty(TextId) || ObjectHelpers.TryGetObjectIdFromHandle(TextId, out ObjectId textId);

                return flagValid && textValid;
            }
            catch
            {
                // If any component validation fails, the container is invalid
                return false;
            }
        }

        /// <summary>
        /// Updates the flag position based on edge endpoint changes
        /// </summary>
        /// <param name="newEndpoint">New position of the edge endpoint</param>
        /// <returns>Result indicating success</returns>
        public FlagUpdateResult UpdateFromEdgeChange(Point3d newEndpoint)
        {
            // Needs a created flag with an edge wrapper handle. EdgeEndpoint itself is not
            // checked, so it may still be the origin default.
            if (!IsCreated || string.IsNullOrEmpty(EdgeWrapperHandleId))
            {
                return new FlagUpdateResult
                {
                    Success = false,
                    ErrorMessage = "Flag not created or not associated with edge wrapper"
                };
            }

            // Calculate the offset from the old endpoint to the new endpoint
            var offset = newEndpoint - EdgeEndpoint;

            // Apply the same offset to the flag position
            var newFlagPosition = Position + offset;

            // The flag keeps its offset from the endpoint: an endpoint moving from (0,0,0) to
            // (5,2,0) shifts a flag at (10,10,0) to (15,12,0), and UpdatePosition then stores
            // (5,2,0) as the new endpoint. If the move fails, EdgeEndpoint keeps its old value.
            return UpdatePosition(newFlagPosition, newEndpoint);
        }

        /// <summary>
        /// Disposes the flag container (marks as disposed but doesn't delete)
        /// </summary>
        public void Dispose()
        {
            // After this runs, the delete methods return early and leave the entities in the
            // drawing; only SetRestoredIds clears IsDisposed again. The update methods check
            // IsCreated alone, so they still act.
            if (!IsDisposed)
            {
                IsDisposed = true;
            }
        }
    }

    /// <summary>
    /// Result of flag creation operation
    /// </summary>
    public class FlagCreationResult
    {
        /// <summary>
        /// On failure, FlagId and TextId are filled only in the already-created case; Position is
        /// set only on success.
        /// </summary>
        public bool Success { get; set; }
        public string FlagId { get; set; }
        public string TextId { get; set; }
        public Point3d Position { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Result of flag update operation
    /// </summary>
    public class FlagUpdateResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Left at its default on every failure; UpdateText never sets it, even when it succeeds.
        /// </summary>
        public Point3d NewPosition { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Result of flag deletion operation
    /// </summary>
    public class FlagDeletionResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// On success this is true only for parts that had a handle, and in the nothing-to-delete
        /// case both flags are true. After a failed erase, FlagError and TextError carry the same
        /// message.
        /// </summary>
        public bool FlagDeleted { get; set; }
        public bool TextDeleted { get; set; }
        public string FlagError { get; set; }
        public string TextError { get; set; }
        public string Message { get; set; }
    }
}
