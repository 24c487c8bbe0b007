using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Tracks per-edge processing state. Keeps <see cref="OperationResult"/> objects in sync
    /// with both the in-memory collection and the persisted <see cref="ResultBuffer"/>.
    /// </summary>
    public class EdgeAttributes
    {
        private List<OperationResult> _processAttributes;
        private EdgeWrapperBase _lotLine;
        private ObjectId _objectId;
        private OperationResult _splitResult;
        private OperationResult _extendResult;
        private OperationResult _featureLineResult;
        private OperationResult _siteResult;
        private OperationResult _piPointsResult;
        private OperationResult _elevationResult;
        private OperationResult _nodesResult;
        private OperationResult _overlapResult;

        /// <summary>
        /// Returns null when there is no active document or no open transaction. Reusing the
        /// caller's top transaction avoids a nested one.
        /// </summary>
        private DBObject TryGetDbObjectFromTopTransaction(OpenMode mode)
        {
            Database? database = DocumentManager.ActiveDocument?.Database;
            Transaction? transaction = database?.TransactionManager?.TopTransaction;

            if (transaction == null)
                return null;

            // The opened object belongs to the caller's transaction, so its commit or abort
            // decides whether writes stick.
            return transaction.GetObject(ObjectId, mode);
        }

        /// <summary>
        /// Runs the action on this edge's entity. It prefers the caller's transaction and otherwise
        /// uses a short-lived one of its own. It does nothing when there is no document or the
        /// action is null.
        /// </summary>
        private void WithDBObject(OpenMode mode, Action<DBObject> action)
        {
            if (action == null)
                return;

            DBObject dbObj = TryGetDbObjectFromTopTransaction(mode);

            if (dbObj != null)
            {
                action(dbObj);
                return;
            }

            Database? database = DocumentManager.ActiveDocument?.Database;

            if (database == null)
                return;

            // This path is taken only when no transaction is open, so the object is opened and
            // closed entirely within this call.
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                DBObject entity = transaction.GetObject(ObjectId, mode);

                if (entity == null)
                    return;

                action(entity);

                // A read-only transaction is disposed without commit. With ForWrite, skipping the
                // commit would roll back everything the action wrote.
                if (mode == OpenMode.ForWrite)
                    transaction.Commit();
            }
        }

        /// <summary>
        /// Retrieves or creates an <see cref="OperationResult"/> backing field, defaulting to the supplied <see cref="ProcessType"/>.
        /// </summary>
        private OperationResult EnsureOperationResult(ref OperationResult field, ProcessType processType)
        {
            // Lazy creation fills the backing field but does not add the result to
            // ProcessAttributes. Only the property setters register results.
            if (field == null)
            {
                field = new OperationResult(processType);
            }

            return field;
        }

        public OperationResult SplitResult
        {
            // A default created by this getter is not persisted by SetDxData unless something
            // later assigns the property or calls SyncProcessResult.
            get { return EnsureOperationResult(ref _splitResult, ProcessType.Splits); }
            set
            {
                // Null becomes a fresh default. The result is then mirrored into the list so
                // SetDxData writes it under the name "Splits".
                _splitResult = value ?? new OperationResult(ProcessType.Splits);
                UpdateProcessResult(ProcessType.Splits, _splitResult);
            }
        }

        public ObjectId ObjectId
        {
            get { return _objectId; }
            set { _objectId = value; }
        }

        public OperationResult ExtendResult
        {
            get { return EnsureOperationResult(ref _extendResult, ProcessType.Extensions); }
            set
            {
                _extendResult = value ?? new OperationResult(ProcessType.Extensions);
                UpdateProcessResult(ProcessType.Extensions, _extendResult);
            }
        }

        public OperationResult FeatureLineResult
        {
            get { return EnsureOperationResult(ref _featureLineResult, ProcessType.FeatureLines); }
            set
            {
                _featureLineResult = value ?? new OperationResult(ProcessType.FeatureLines);
                UpdateProcessResult(ProcessType.FeatureLines, _featureLineResult);
            }
        }

        public OperationResult SiteResult
        {
            get { return EnsureOperationResult(ref _siteResult, ProcessType.Site); }
            set
            {
                _siteResult = value ?? new OperationResult(ProcessType.Site);
                UpdateProcessResult(ProcessType.Site, _siteResult);
            }
        }

        public OperationResult PiPointsResult
        {
            get { return EnsureOperationResult(ref _piPointsResult, ProcessType.PiPoints); }
            set
            {
                _piPointsResult = value ?? new OperationResult(ProcessType.PiPoints);
                UpdateProcessResult(ProcessType.PiPoints, _piPointsResult);
            }
        }

        /// <summary>
        /// Holds inferred elevations for start/end vertices.
        /// Auto-initializes to a list of two default elevations.
        /// </summary>
        public OperationResult ElevationResult
        {
            get
            {
                // Unlike the other getters, this one also fixes the payload type of an existing
                // result, changing that object in place.
                if (_elevationResult == null)
                {
                    _elevationResult = new OperationResult(ProcessType.Elevations);
                }

                // The two entries stand for the edge's start and end vertices. An empty or
                // wrong-typed Value is replaced, not merged.
                if (!(_elevationResult.Value is List<EdgeElevation>))
                    _elevationResult.Value = new List<EdgeElevation>() { new EdgeElevation(), new EdgeElevation() };

                return _elevationResult;
            }
            set
            {
                // A null assignment gives a result whose Value is left as constructed. The getter
                // fills in the two entries on first read.
                if (value == null)
                {
                    _elevationResult = new OperationResult(ProcessType.Elevations);
                }
                else
                {
                    // This changes the caller's object, so a wrong-typed payload on the passed
                    // result is overwritten for every holder of it.
                    if (!(value.Value is List<EdgeElevation>))
                        value.Value = new List<EdgeElevation>() { new EdgeElevation(), new EdgeElevation() };

                    _elevationResult = value;
                }

                UpdateProcessResult(ProcessType.Elevations, _elevationResult);
            }
        }

        public OperationResult NodesResult
        {
            get { return EnsureOperationResult(ref _nodesResult, ProcessType.Nodes); }
            set
            {
                _nodesResult = value ?? new OperationResult(ProcessType.Nodes);
                UpdateProcessResult(ProcessType.Nodes, _nodesResult);
            }
        }

        public OperationResult OverlapResult
        {
            get { return EnsureOperationResult(ref _overlapResult, ProcessType.Overlaps); }
            set
            {
                _overlapResult = value ?? new OperationResult(ProcessType.Overlaps);
                UpdateProcessResult(ProcessType.Overlaps, _overlapResult);
            }
        }

        /// <summary>
        /// Returns the collected process attributes.
        /// </summary>
        public List<OperationResult> ProcessAttributes
        {
            get { return _processAttributes; }
        }

        /// <summary>
        /// Creates an empty attribute container and initializes every process slot
        /// with the default <see cref="OperationResult"/> so calling code doesn't have
        /// to worry about null checks.
        /// </summary>
        /// <param name="lotLine">The <see cref="EdgeWrapperBase"/> instance that will own the attributes.</param>
        public EdgeAttributes(EdgeWrapperBase lotLine)
        {
            // With a null lotLine, nothing is set: the list stays null and ObjectId keeps its
            // default.
            if (lotLine != null)
            {
                _lotLine = lotLine;
                _objectId = lotLine.ObjectId;
                // The list must exist before the setters below, because each setter calls
                // UpdateProcessResult on it.
                _processAttributes = new List<OperationResult>();

                // Setup default states for each type.
                SplitResult = new OperationResult(ProcessType.Splits);
                // The assignment order fixes the order of ProcessAttributes, and therefore the
                // order in which buffers are written and read.
                ExtendResult = new OperationResult(ProcessType.Extensions);
                FeatureLineResult = new OperationResult(ProcessType.FeatureLines);
                SiteResult = new OperationResult(ProcessType.Site);
                PiPointsResult = new OperationResult(ProcessType.PiPoints);
                ElevationResult = new OperationResult(ProcessType.Elevations);
                NodesResult = new OperationResult(ProcessType.Nodes);
                OverlapResult = new OperationResult(ProcessType.Overlaps);
            }
        }

        /// <summary>
        /// Rebinds an existing instance to a new edge and creates a fresh container
        /// for that edge with every process slot set to its default.
        /// </summary>
        /// <param name="attributes">Existing attributes to rebind.</param>
        /// <param name="lotLine">The new <see cref="EdgeWrapperBase"/> that should own the attributes.</param>
        public EdgeAttributes(EdgeAttributes attributes, EdgeWrapperBase lotLine)
        {
            // The source instance is also pointed at the new edge. None of its results are copied;
            // every slot here starts fresh.
            attributes._lotLine = lotLine;
            _lotLine = lotLine;
            // A null lotLine fails here, unlike the single-argument constructor.
            _objectId = lotLine.ObjectId;

            _processAttributes = new List<OperationResult>();

            // Setup default states for each type.
            SplitResult = new OperationResult(ProcessType.Splits);
            ExtendResult = new OperationResult(ProcessType.Extensions);
            FeatureLineResult = new OperationResult(ProcessType.FeatureLines);
            SiteResult = new OperationResult(ProcessType.Site);
            PiPointsResult = new OperationResult(ProcessType.PiPoints);
            ElevationResult = new OperationResult(ProcessType.Elevations);
            NodesResult = new OperationResult(ProcessType.Nodes);
            OverlapResult = new OperationResult(ProcessType.Overlaps);
        }

        /// <summary>
        /// Builds attributes straight from a <see cref="SimplifiedEdgeAttributes"/> snapshot.
        /// </summary>
        /// <param name="attributes">Simplified snapshot supplying process results.</param>
        /// <param name="lotLine">The edge instance that will adopt these attributes.</param>
        public EdgeAttributes(SimplifiedEdgeAttributes attributes, EdgeWrapperBase lotLine)
        {
            _lotLine = lotLine;
            _objectId = lotLine.ObjectId;
            // The list is created before the transfer because the setters register each result in
            // it. Null slots in the snapshot become defaults through those setters.
            _processAttributes = new List<OperationResult>();

            // Transfer the current property values from the simplified object
            SplitResult = attributes.SplitResult;
            // These reuse the snapshot's result objects, so later in-place edits are shared
            // between both.
            ExtendResult = attributes.ExtendResult;
            FeatureLineResult = attributes.FeatureLineResult;
            SiteResult = attributes.SiteResult;
            PiPointsResult = attributes.PiPointsResult;
            ElevationResult = attributes.ElevationResult;
            NodesResult = attributes.NodesResult;
            OverlapResult = attributes.OverlapResult;
        }

        /// <summary>
        /// Keeps the aggregated <see cref="ProcessAttributes"/> list in sync with the strongly typed properties.
        /// </summary>
        private void UpdateProcessResult(ProcessType processType, OperationResult result)
        {
            // The list holds at most one entry per ProcessType. Replacing an entry keeps its
            // position, so the order stays the order of first assignment.
            var rProcessAttribute = _processAttributes.FindIndex(pr => pr.ProcessType == processType);

            if (rProcessAttribute >= 0)
            {
                _processAttributes[rProcessAttribute] = result;
            }
            else
            {
                _processAttributes.Add(result);
            }
        }

        /// <summary>
        /// Ensures a specific process result stays mirrored in the aggregated collection. Useful when the
        /// result object is modified in-place and needs to be refreshed.
        /// </summary>
        public void SyncProcessResult(ProcessType processType)
        {
            // This reads backing fields, not properties, so it never creates defaults. An unset
            // slot or an unlisted type leaves the list unchanged.
            OperationResult source = null;

            switch (processType)
            {
                case ProcessType.Elevations:
                    source = _elevationResult;
                    break;
                case ProcessType.Extensions:
                    source = _extendResult;
                    break;
                case ProcessType.Splits:
                    source = _splitResult;
                    break;
                case ProcessType.FeatureLines:
                    source = _featureLineResult;
                    break;
                case ProcessType.Site:
                    source = _siteResult;
                    break;
                case ProcessType.PiPoints:
                    source = _piPointsResult;
                    break;
                case ProcessType.Nodes:
                    source = _nodesResult;
                    break;
                case ProcessType.Overlaps:
                    source = _overlapResult;
                    break;
            }

            if (source != null)
            {
                UpdateProcessResult(processType, source);
            }
        }

        /// <summary>
        /// Writes every <see cref="OperationResult"/> into the underlying entity's
        /// <see cref="ResultBuffer"/>. Nothing happens if the attribute list is empty.
        /// </summary>
        public void SetDxData()
        {
            // An empty list writes nothing, so no transaction is opened.
            if (_processAttributes == null || _processAttributes.Count == 0)
                return;

            WithDBObject(OpenMode.ForWrite, dbObj =>
            {
                for (int resultIndex = 0; resultIndex < _processAttributes.Count; resultIndex++)
                {
                    OperationResult result = _processAttributes[resultIndex];
                    // The buffer is keyed by the enum member's name. Renaming a ProcessType member
                    // would leave stored data unreadable under the new name.
                    string name = result.ProcessType.ToString();
                    ResultBufferHelpers.SetResultBufferByName(dbObj, result, name);
                }
            });
        }

        /// <summary>
        /// Reads any persisted <see cref="ResultBuffer"/> entries and rehydrates the
        /// corresponding convenience properties. Missing buffers are silently ignored so
        /// callers can safely invoke this method even if nothing was saved yet.
        /// </summary>
        public void GetDxData()
        {
            // Only types already present in the list are looked up, so a buffer for an
            // unregistered type is never read.
            if (_processAttributes == null || _processAttributes.Count == 0)
                return;

            WithDBObject(OpenMode.ForRead, dbObj =>
            { 
                for (int resultIndex = 0; resultIndex < _processAttributes.Count; resultIndex++)
                {
                    ProcessType type = _processAttributes[resultIndex].ProcessType;
                    var name = type.ToString();
                    // A null result means nothing was stored under that name, and the current slot
                    // is kept.
                    OperationResult value = ResultBufferHelpers.GetResultBufferByName(dbObj, name);

                    if (value != null)
                    {
                        // The dispatch uses the type stored in the buffer, not the name used to
                        // find it. Assigning through the setters replaces the list entry at its
                        // existing position.
                        type = value.ProcessType;

                        // Assigning a slot here does not change the list's length, so the index
                        // loop stays valid.
                        switch (type)
                        {
                            case ProcessType.Splits:
                                SplitResult = value;
                                break;
                            case ProcessType.Extensions:
                                ExtendResult = value;
                                break;
                            case ProcessType.FeatureLines:
                                FeatureLineResult = value;
                                break;
                            case ProcessType.PiPoints:
                                PiPointsResult = value;
                                break;
                            case ProcessType.Site:
                                SiteResult = value;
                                break;
                            case ProcessType.Elevations:
                                // The setter normalizes a stored elevation payload that is not an
                                // elevation list into the two default entries.
                                ElevationResult = value;
                                break;
                            case ProcessType.Nodes:
                                NodesResult = value;
                                break;
                            case ProcessType.Overlaps:
                                OverlapResult = value;
                                break;

                        }
                    }
                }
            });
        }

        /// <summary>
        /// Deletes every buffer we maintain for the supplied curve. Useful when
        /// you need a clean slate before running a fresh process pass.
        /// </summary>
        public void ResetDxData(Curve curve)
        {
            // This clears by the curve's id, not by this instance's ObjectId, so it works on
            // whichever curve is passed in.
            ResultBufferHelpers.ResetResultBufferByObjectId(curve.ObjectId);
        }

        /// <summary>
        /// Merges attributes from two results into a single <see cref="EdgeAttributes"/> instance.
        /// Returns the non-null one when only one is given; when both are given, returns a fresh
        /// default instance bound to the first one's edge.
        /// </summary>
        /// <param name="attributesA">First set of attributes.</param>
        /// <param name="attributesB">Second set of attributes.</param>
        /// <returns>Combined <see cref="EdgeAttributes"/> object.</returns>
        public static EdgeAttributes CombineAttributes(EdgeAttributes attributesA, EdgeAttributes attributesB)
        {
            // Returns null only when both inputs are null.
            if (attributesA == null && attributesB == null)
                return null;

            if (attributesA == null)
                return attributesB;

            if (attributesB == null)
                return attributesA;

            // The new instance gets only the edge of the first input. Every slot is a fresh
            // default, and neither input's results are carried over.
            return new EdgeAttributes(attributesA._lotLine);
        }

        /// <summary>
        /// Convenience helper that tells whether none of the attributes ended up
        /// in the <see cref="Types.ActionResultType.Invalid"/> bucket. 
        /// </summary>
        public bool Valid
        {
            // Only results registered in the list count. A slot created lazily by a getter is
            // ignored until it is assigned or synced.
            get { return _processAttributes.Count(p => p.ActionResultType == Types.ActionResultType.Invalid) == 0; }
        }
        /// <summary>
        /// Normalizes the extension payload so callers always work with a concrete
        /// <see cref="List{EdgeExtension}"/>. Falls back to a two-element default list when
        /// the payload is missing or the wrong type.
        /// </summary>
        /// <param name="extensionValues">Arbitrary payload, often boxed list data.</param>
        /// <returns>A valid extension list.</returns>
        public static List<EdgeExtension> CastExtensionList(object extensionValues)
        {
            // The same list instance is returned, so changes to it affect the stored payload.
            if (extensionValues is List<EdgeExtension> extensions)
                return extensions;

            // Fallback: provide defaults if invalid cast
            return new List<EdgeExtension>
            {
                new EdgeExtension(null, double.NaN, null, ActionResultType.None),
                new EdgeExtension(null, double.NaN, null, ActionResultType.None)
            };
        }
    }
}
