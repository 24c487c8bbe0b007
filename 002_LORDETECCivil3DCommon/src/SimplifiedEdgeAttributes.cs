/*
 * A detached copy of an edge's eight process results, keyed by its handle string rather than a
 * live database object. The constructor reads each slot through the EdgeAttributes getters, which
 * create missing results. Because assignment copies references, the snapshot and the source share
 * the same OperationResult objects, and an in-place change to one shows in the other.
 * EdgeAttributes has a constructor that takes this snapshot and feeds every slot back through its
 * own setters.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LORDETEC.Civil3D.Common
{
    /// <summary>
    /// Captures a snapshot of <see cref="EdgeAttributes"/> state so the
    /// data can be carried around without touching the live AutoCAD entity.
    /// </summary>
    public class SimplifiedEdgeAttributes
    {
        private readonly List<OperationResult> _processAttributes;
        private string _objectIdHandle;
        private ObjectId _objectId;
        private OperationResult _splitResult;
        private OperationResult _extendResult;
        private OperationResult _featureLineResult;
        private OperationResult _siteResult;
        private OperationResult _piPointsResult;
        private OperationResult _elevationResult;
        private OperationResult _nodesResult;
        private OperationResult _overlapResult;

        public OperationResult SplitResult
        {
            get { return _splitResult; }
            set { _splitResult = value; }
        }

        public ObjectId ObjectId
        {
            get { return _objectId; }
            set { _objectId = value; }
        }

        public OperationResult ExtendResult
        {
            get { return _extendResult; }
            set { _extendResult = value; }
        }

        public OperationResult FeatureLineResult
        {
            get { return _featureLineResult; }
            set { _featureLineResult = value; }
        }

        public OperationResult SiteResult
        {
            get { return _siteResult; }
            set { _siteResult = value; }
        }

        public OperationResult PiPointsResult
        {
            get { return _piPointsResult; }
            set { _piPointsResult = value; }
        }

        public OperationResult ElevationResult
        {
            get
            {
            // Since the constructor always assigns through the setter below, the field is non-null
            // after construction. This check only swaps in the default two-entry list when the
            // payload is some other type.
            if (!(_elevationResult?.Value is List<EdgeElevation>))
                _elevationResult.Value = new List<EdgeElevation>() { new EdgeElevation(), new EdgeElevation() }; ;
            return _elevationResult;
        }
            set
            {
                // A non-null result whose Value is not an elevation list is replaced by a whole
                // new Elevations result. Its other state is dropped, not just its Value.
                if (value == null || !(value.Value is List<EdgeElevation>))
                    value = new OperationResult(Types.ProcessType.Elevations) { Value = new List<EdgeElevation>() { new EdgeElevation(), new EdgeElevation() } };

                _elevationResult = value;
            }
        }

        public OperationResult NodesResult
        {
            get { return _nodesResult; }
            set { _nodesResult = value; }
        }

        public OperationResult OverlapResult
        {
            get { return _overlapResult; }
            set { _overlapResult = value; }
        }

        public List<OperationResult> ProcessAttributes
        {
            get { return _processAttributes; }
        }

        /// <summary>
        /// Pointer back to the source edge, stored as a string handle.
        /// </summary>
        public string ObjectIdHandle
        {
            get { return _objectIdHandle; }
            set { _objectIdHandle = value; }
        }

        public SimplifiedEdgeAttributes(EdgeAttributes attributes)
        {
            // A null source leaves the handle null. Otherwise the handle's string form is stored
            // instead of the ObjectId.
            ObjectIdHandle = attributes != null ? attributes.ObjectId.Handle.ToString() : null;

            _processAttributes = new List<OperationResult>();

            // With a null source these slots become null. Only ElevationResult still gets a
            // default, because its setter builds one.
            SplitResult = attributes?.SplitResult;
            ExtendResult = attributes?.ExtendResult;
            FeatureLineResult = attributes?.FeatureLineResult;
            SiteResult = attributes?.SiteResult;
            PiPointsResult = attributes?.PiPointsResult;
            ElevationResult = attributes?.ElevationResult;
            NodesResult = attributes?.NodesResult;
            OverlapResult = attributes?.OverlapResult;
        }
    }
}
