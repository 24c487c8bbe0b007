/*
 * Backs a dialog that shows a BlockLots object as a tree and lets the user zoom to a lot line in
 * the drawing. The constructor captures the CAD session of the document that is active at that
 * moment, and every later zoom and highlight-clear goes through that session. BuildJsonTree turns
 * a BlockLots into nested JsonNode items, which the view binds through JsonTree. Focusing a tree
 * item that carries a LotLine zooms to its handle, highlights it, and remembers that handle. The
 * highlight is then cleared before the next focus, or when either command closes the dialog.
 * CancelCommand also sets Cancelled, which callers can read after the view closes.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class UpdateGradingFeatureLinesViewModel : ViewModelBase
    {
        /// <summary>
        /// Replaced as a whole through the JsonTree setter rather than edited in place by this
        /// class.
        /// </summary>
        private ObservableCollection<JsonNode> _jsonTree;
        private readonly UpdateGradingFeatureLinesView _view;
        /// <summary>
        /// Captured once in the constructor, so zooms keep targeting the original document even if
        /// another becomes active later. If GetSession gave null, focusing an item never zooms.
        /// </summary>
        private readonly CadDocumentSession _originSession;
        /// <summary>
        /// Handle currently highlighted, or null. It lets ClearFocusedTransient clear exactly the
        /// one highlight this dialog made.
        /// </summary>
        private string? _focusedHandle;

        public BlockLots BlockLots { get; set; }

        public UpdateGradingFeatureLinesViewModel(UpdateGradingFeatureLinesView view)
        {
            _view = view;
            // Taken at construction time, so the dialog must be built while the intended document
            // is active.
            _originSession = CadCommandGate.GetSession(DocumentManager.ActiveDocument);

            // Command implementation
            UpdateCommand = new RelayCommand(UpdateJson);
            CancelCommand = new RelayCommand(CancelOperation);
            ItemFocusedCommand = new RelayCommand(OnItemFocused);
        }

        /// <summary>
        /// Returns early, without logging, unless the parameter is a JsonNode whose Value is a
        /// LotLine. Nodes carrying other objects, and plain text nodes, do nothing here.
        /// </summary>
        private void OnItemFocused(object? obj)
        {
            if (obj != null)
            {
                if (obj is not JsonNode node)
                {
                    return;
                }

                if (node.Value is not LotLine value)
                {
                    return;
                }

                // A null HandleId becomes the "N/A" marker checked just below, so a handle whose
                // text is literally "N/A" is treated as missing too. The object id only feeds the
                // log line.
                var handleId = value.HandleId ?? "N/A";
                var objectId = node.ObjectId ?? "N/A";

                // Without a handle, only a message box is shown, but the log line at the end still
                // runs.
                if (handleId.Equals("N/A"))
                {
                    MessageBox.Show("No handle id available");
                }
                else
                {
                    if (_originSession != null)
                    {
                        // The previous highlight is cleared before the new handle is stored, so at
                        // most one handle is tracked. For example, focusing A then B schedules A's
                        // clear and leaves _focusedHandle as B.
                        ClearFocusedTransient();
                        _focusedHandle = handleId;
                        // Highlighting is turned on here, which is why the handle is kept for
                        // ClearFocusedTransient to undo later.
                        ZoomHelpers.FocusHandle(
                            _originSession,
                            handleId,
                            canHighlight: true,
                            policy: CadWorkPolicy.RequireQuiescence);
                    }
                }

                // Runs for every LotLine node, including handle-less ones, which are logged with
                // "N/A".
                GradingFeatureLinesLogger.Instance.LogMessage($"Handle ID: {handleId}, Object ID: {objectId}", LogLevel.Info);
            }
        }

        /// <summary>
        /// The setter raises change notification, so assigning a new collection refreshes the bound
        /// tree in the view.
        /// </summary>
        public ObservableCollection<JsonNode> JsonTree
        {
            get => _jsonTree;
            set
            {
                _jsonTree = value;
                OnPropertyChanged(nameof(JsonTree));
            }
        }

        public ICommand UpdateCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ItemFocusedCommand { get; }

        /// <summary>
        /// Set only by CancelOperation, so it stays false when the dialog closes through
        /// UpdateCommand.
        /// </summary>
        public bool Cancelled { get; private set; } = false;

        /// <summary>
        /// Clears the highlight and closes the view; no tree content is written back in this
        /// method.
        /// </summary>
        private void UpdateJson(object parameter)
        {
            // Cleared before closing, so the highlight does not outlive the dialog.
            ClearFocusedTransient();
            _view.Close();
        }

        private void CancelOperation(object parameter)
        {
            ClearFocusedTransient();
            _view.Close();
            // Set after the view is closed; this flag is what tells this path apart from
            // UpdateCommand.
            Cancelled = true;
        }

        /// <summary>
        /// Returns at once when there is no session or no highlighted handle. Because the field is
        /// reset right after the clear is handed to ScheduleClearHighlight, calling it a second
        /// time does nothing.
        /// </summary>
        private void ClearFocusedTransient()
        {
            if (_originSession == null || string.IsNullOrWhiteSpace(_focusedHandle))
            {
                return;
            }

            ZoomHelpers.ScheduleClearHighlight(_originSession, _focusedHandle);
            _focusedHandle = null;
        }



        /// <summary>
        /// With null input only a message box is shown, and JsonTree keeps its previous value.
        /// </summary>
        public void BuildJsonTree(BlockLots blockLots)
        {
            if (blockLots is not null)
            {
                JsonTree = BuildTreeViewStructure(blockLots);
            }
            else
            {
                MessageBox.Show("Could not load block lots, please verify json file");
            }
        }

        /// <summary>
        /// Produces a collection holding one "BlockLots" root, whose children are the type, the
        /// version, then the "Lots", "Curbs Ids" and "Drainage Check" nodes. Container nodes are
        /// added even when their source list is null or empty, so the tree shape stays the same.
        /// </summary>
        private ObservableCollection<JsonNode> BuildTreeViewStructure(BlockLots blockLots)
        {
            var treeViewStructure = new ObservableCollection<JsonNode>();

            var rootNode = new JsonNode("BlockLots");
            // With null input, the result is a lone root with no children.
            if (blockLots is not null)
            {
                rootNode.Children.Add(new JsonNode($"Type: {blockLots.Type}"));
                rootNode.Children.Add(new JsonNode($"Version: {blockLots.Version}"));

                var lotsNode = new JsonNode("Lots");
                if (blockLots.Lots != null)
                {
                    foreach (Lot lot in blockLots.Lots)
                    {
                        // The Lot object is attached as the node's value, and its scalar fields
                        // become text children.
                        var lotNode = new JsonNode($"Lot ID: {lot.Id}", lot);
                        lotNode.Children.Add(new JsonNode($"Lot Status: {lot.LotGradingStatus}"));
                        lotNode.Children.Add(new JsonNode($"Is Corner: {lot.IsCorner}"));
                        lotNode.Children.Add(new JsonNode($"RW Distance: {lot.RightOfWaysDistance}"));
                        lotNode.Children.Add(new JsonNode($"Lot Type: {lot.LotType}"));
                        lotNode.Children.Add(new JsonNode($"Finished Floor: {lot.FinishedFloor}"));
                        lotNode.Children.Add(new JsonNode($"Require Easement: {lot.RequiresEasement}"));

                        var lotLinesSideNode = new JsonNode("Side Lot Lines");
                        // A null list leaves "Side Lot Lines" empty; null entries inside the list
                        // are skipped.
                        if (lot.Elements.LotLinesSide != null)
                        {
                            foreach (var lotLineSide in lot.Elements.LotLinesSide!)
                            {
                                if (lotLineSide is not null)
                                {
                                    // The line object is the node's value; OnItemFocused zooms to
                                    // it only when it is a LotLine.
                                    var lotLineSideNode = new JsonNode($"Curve ID: {lotLineSide.CurveId}", lotLineSide);
                                    lotLineSideNode.Children.Add(new JsonNode($"Handle ID: {lotLineSide.HandleId}"));
                                    lotLineSideNode.Children.Add(new JsonNode($"Max Value: {lotLineSide.MaxValue}"));
                                    lotLineSideNode.Children.Add(new JsonNode($"Min Value: {lotLineSide.MinValue}"));
                                    lotLineSideNode.Children.Add(new JsonNode($"Line Type: {lotLineSide.LineType}"));
                                    lotLineSideNode.Children.Add(new JsonNode($"Grade: {lotLineSide.Grade}"));
                                    lotLineSideNode.Children.Add(new JsonNode($"Feature Line Handle ID: {lotLineSide.FeatureLineReferenceHandleId}"));

                                    var segmentsNode = new JsonNode("Segments");
                                    if (lotLineSide.Segment != null)
                                    {
                                        foreach (var point in lotLineSide.Segment)
                                        {
                                            // Each point becomes one child; for example [1.5, 2]
                                            // shows as "Segment Points: 1.5, 2", and a null point
                                            // shows as "Segment Points: " with nothing after it.
                                            segmentsNode.Children.Add(new JsonNode($"Segment Points: {string.Join(", ", point ?? new List<double>())}"));
                                        }
                                    }
                                    // Added even when Segment is null, leaving an empty "Segments"
                                    // node.
                                    lotLineSideNode.Children.Add(segmentsNode); //Segment

                                    //Sub Segments
                                    var subSegmentsNode = new JsonNode("Sub Segments");
                                    if (lotLineSide.SubSegments != null)
                                    {
                                        foreach (var sub in lotLineSide.SubSegments)
                                        {
                                            if (sub != null)
                                            {
                                                var subSegmentNode = new JsonNode("Sub-Segment", sub);
                                                // All points of a sub-segment are flattened into one
                                                // line, e.g. [[1,2],[3,4]] shows as "Points: 1, 2,
                                                // 3, 4". A null Segment or null point entry shows
                                                // as empty.
                                                subSegmentNode.Children.Add(new JsonNode($"Points: {string.Join(", ", sub.Segment?.SelectMany(p => p ?? Enumerable.Empty<double>()) ?? Enumerable.Empty<double>())}"));
                                                subSegmentNode.Children.Add(new JsonNode($"Grade: {sub.Grade}"));
                                                subSegmentsNode.Children.Add(subSegmentNode);
                                            }
                                        }
                                    }
                                    lotLineSideNode.Children.Add(subSegmentsNode);

                                    // Side Setback Slope
                                    var sideSetbackSlopeNode = new JsonNode("Side Setback Slope");
                                    // The nullable slope is joined as a single value, so 0.02
                                    // shows as "Slope: 0.02"; without a value the node stays
                                    // empty.
                                    if (lotLineSide.SideSetbackSlope.HasValue)
                                    {
                                        sideSetbackSlopeNode.Children.Add(new JsonNode($"Slope: {string.Join(", ", lotLineSide.SideSetbackSlope)}"));
                                    }

                                    // Side Setback Elevation
                                    var sideSetbackElevationNode = new JsonNode("Side Setback Elevation");
                                    if (lotLineSide.SideSetbackElevation != null)
                                    {
                                        // Each elevation entry becomes its own child under the
                                        // elevation node.
                                        foreach (var elevation in lotLineSide.SideSetbackElevation)
                                        {
                                            sideSetbackElevationNode.Children.Add(new JsonNode($"Elevation Points: {string.Join(", ", elevation)}"));
                                        }
                                    }

                                    // Both setback nodes go after the sub-segments and are added
                                    // even when empty.
                                    lotLineSideNode.Children.Add(sideSetbackSlopeNode); //Side Setback Slope
                                    lotLineSideNode.Children.Add(sideSetbackElevationNode); //Side Setback Elevation

                                    lotLinesSideNode.Children.Add(lotLineSideNode);
                                }
                            }
                        }
                        lotNode.Children.Add(lotLinesSideNode); //Lot Lines Side

                        // Central lines use the same layout as side lines, except they get no
                        // setback nodes.
                        var lotLinesCentralNode = new JsonNode("Central Lot Lines");
                        if (lot.Elements.LotLinesCentral != null)
                        {
                            foreach (var lotLineCentral in lot.Elements.LotLinesCentral)
                            {
                                if (lotLineCentral is not null)
                                {
                                    var lotLineCentralNode = new JsonNode($"Curve ID: {lotLineCentral.CurveId}", lotLineCentral);
                                    lotLineCentralNode.Children.Add(new JsonNode($"Handle ID: {lotLineCentral.HandleId}"));
                                    lotLineCentralNode.Children.Add(new JsonNode($"Max Value: {lotLineCentral.MaxValue}"));
                                    lotLineCentralNode.Children.Add(new JsonNode($"Min Value: {lotLineCentral.MinValue}"));
                                    lotLineCentralNode.Children.Add(new JsonNode($"Line Type: {lotLineCentral.LineType}"));
                                    lotLineCentralNode.Children.Add(new JsonNode($"Grade: {lotLineCentral.Grade}"));
                                    lotLineCentralNode.Children.Add(new JsonNode($"Feature Line Handle ID: {lotLineCentral.FeatureLineReferenceHandleId}"));

                                    var segmentsNode = new JsonNode("Segments");
                                    if (lotLineCentral.Segment != null)
                                    {
                                        foreach (var point in lotLineCentral.Segment)
                                        {
                                            // Same formatting as the side lines, with a null point
                                            // shown as empty.
                                            segmentsNode.Children.Add(new JsonNode($"Segment Points: {string.Join(", ", point ?? new List<double>())}"));
                                        }
                                    }
                                    lotLineCentralNode.Children.Add(segmentsNode); //Segment

                                    //Sub Segments
                                    var subSegmentsNode = new JsonNode("Sub Segments");
                                    if (lotLineCentral.SubSegments != null)
                                    {
                                        foreach (var sub in lotLineCentral.SubSegments)
                                        {
                                            if (sub != null)
                                            {
                                                var subSegmentNode = new JsonNode("Sub-Segment", sub);
                                                subSegmentNode.Children.Add(new JsonNode($"Points: {string.Join(", ", sub.Segment?.SelectMany(p => p ?? Enumerable.Empty<double>()) ?? Enumerable.Empty<double>())}"));
                                                subSegmentNode.Children.Add(new JsonNode($"Grade: {sub.Grade}"));
                                                subSegmentsNode.Children.Add(subSegmentNode);
                                            }
                                        }
                                    }
                                    lotLineCentralNode.Children.Add(subSegmentsNode);

                                    lotLinesCentralNode.Children.Add(lotLineCentralNode);
                                }
                            }
                        }
                        // Added after the side lines, so each lot lists side lines, then central
                        // lines.
                        lotNode.Children.Add(lotLinesCentralNode); //Lot Lines Central

                        lotsNode.Children.Add(lotNode);
                    }
                }
                rootNode.Children.Add(lotsNode); //Lots

                var curbsIdsNode = new JsonNode("Curbs Ids");
                if (blockLots.CurbsIds != null)
                {
                    foreach (var id in blockLots.CurbsIds)
                    {
                        // A null id is shown as "N/A".
                        curbsIdsNode.Children.Add(new JsonNode($"{id ?? "N/A"}"));
                    }
                }
                rootNode.Children.Add(curbsIdsNode); //CurbsIds

                var drainageCheckNode = new JsonNode("Drainage Check");
                if (blockLots.DrainageCheck != null)
                {
                    foreach (var drainage in blockLots.DrainageCheck)
                    {
                        // Each drainage entry is shown through its string form.
                        drainageCheckNode.Children.Add(new JsonNode($"{drainage}"));
                    }
                }
                rootNode.Children.Add(drainageCheckNode); //DrainageCheck
            }

            // The returned collection always holds exactly one root node, whatever the input.
            treeViewStructure.Add(rootNode);
            return treeViewStructure;
        }
    }
}
