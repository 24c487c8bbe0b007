/*
 * The view model behind a dialog that renders a BlockLots object as a read-only tree of labelled
 * JsonNode items and closes the dialog on update or cancel. BuildJsonTree must be called to fill
 * JsonTree; until then the bound tree is empty. When the user focuses a tree item that carries a
 * LotLine, its handle is highlighted and zoomed in the CAD session captured at construction. The
 * handle is remembered so the highlight can be cleared before the next focus or when the dialog
 * closes. Cancelled tells the caller, after the view closes, whether the user cancelled.
 */
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Managers;
using LORDETEC.Civil3D.Common.MVVM.Views;
using LORDETEC.Civil3D.Common.ReferenceQueries;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    public class UpdateGradingFeatureLinesViewModel : ViewModelBase
    {
        private ObservableCollection<JsonNode> _jsonTree;
        private UpdateGradingFeatureLinesView _view;
        /// <summary>
        /// Captured once, so later focus and clear calls target the document that was active when
        /// this view model was built, not whichever document is active later.
        /// </summary>
        private readonly CadDocumentSession? _originSession;
        /// <summary>
        /// The handle currently highlighted, or null when none is. ClearFocusedTransient reads it
        /// and resets it.
        /// </summary>
        private string? _focusedHandle;

        public BlockLots BlockLots { get; set; }

        public UpdateGradingFeatureLinesViewModel(UpdateGradingFeatureLinesView view)
        {
            _view = view;
            _originSession = CadCommandGate.GetSession(DocumentManager.ActiveDocument);
            UpdateCommand = new RelayCommand(UpdateJson);
            CancelCommand = new RelayCommand(CancelOperation);
            ItemFocusedCommand = new RelayCommand(OnItemFocused);
        }

        /// <summary>
        /// Reacts only when the focused item is a JsonNode whose Value is a LotLine. Label-only
        /// nodes, built without a value, fall through silently. A missing handle becomes "N/A" and
        /// shows a message box instead of zooming. The log line is written in both cases, and also
        /// when there is no session.
        /// </summary>
        private void OnItemFocused(object obj)
        {
            if (obj != null)
            {
                var jsonNode = obj as JsonNode;
                if (jsonNode != null)
                {
                    var lotObj = jsonNode.Value as LotLine;
                    if (lotObj != null)
                    {
                        string hdlTxt = lotObj.HandleId ?? "N/A";
                        string objIdTxt = jsonNode.ObjectId ?? "N/A";

                        // A handle whose text is literally "N/A" is treated the same as a missing
                        // one.
                        if (hdlTxt.Equals("N/A"))
                        {
                            MessageBox.Show("No handle id available");
                        }
                        else
                        {
                            if (_originSession != null)
                            {
                                // Clears the old highlight before _focusedHandle is overwritten;
                                // otherwise that handle would be forgotten and its highlight never
                                // scheduled for clearing. Focusing "A1" and then "B2" schedules
                                // the clear for "A1" and then highlights "B2".
                                ClearFocusedTransient();
                                _focusedHandle = hdlTxt;
                                ZoomHelpers.FocusHandle(_originSession, hdlTxt, true, false, false, workPolicy: CadWorkPolicy.RequireQuiescence);
                            }
                        }

                        GradingFeatureLinesLogger.Instance.LogMessage($"Handle ID: {hdlTxt}, Object ID: {objIdTxt}", LogLevel.Info);
                    }
                }
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged, so replacing the whole collection, as BuildJsonTree
        /// does, refreshes the bound tree.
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
        /// Becomes true only through CancelOperation. The update path leaves it false, which is how
        /// the caller tells the two closes apart.
        /// </summary>
        public bool Cancelled { get; private set; }

        /// <summary>
        /// Clears any highlight and closes the view without changing any data.
        /// </summary>
        private void UpdateJson(object parameter)
        {
            ClearFocusedTransient();
            _view.Close();
        }
        private void CancelOperation(object parameter)
        {
            ClearFocusedTransient();
            _view.Close();
            Cancelled = true;
        }

        /// <summary>
        /// Returns early when there is no session or no handle. Because the handle is reset to null
        /// after the clear is scheduled, a second call does nothing.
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
        /// On null, shows a message and leaves JsonTree as it was.
        /// </summary>
        public void BuildJsonTree(BlockLots blockLots)
        {
            if (blockLots != null)
            {
                JsonTree = BuildTreeViewStructure(blockLots);
            }
            else
            {
                System.Windows.MessageBox.Show("Could not load block lots, please verify json file");
            }
        }

        /// <summary>
        /// Builds one root node, "BlockLots", with children Type, Version, Lots, Curbs Ids and
        /// Drainage Check in that order. A null collection still yields its group node, just with
        /// no children, so the shape of the tree stays the same.
        /// </summary>
        private ObservableCollection<JsonNode> BuildTreeViewStructure(BlockLots blockLots)
        {
            var rootNode = new ObservableCollection<JsonNode>();
            var blockLotsNode = new JsonNode("BlockLots");
            if (blockLots != null)
            {
                blockLotsNode.Children.Add(new JsonNode($"Type: {blockLots.Type}"));
                blockLotsNode.Children.Add(new JsonNode($"Version: {blockLots.Version}"));

                var lotsNode = new JsonNode("Lots");
                if (blockLots.Lots != null)
                {
                    foreach (var lot in blockLots.Lots)
                    {
                        // The lot node carries the lot as its Value, so OnItemFocused can inspect
                        // it. Its child rows are plain labels with no value.
                        var lotNode = new JsonNode($"Lot ID: {lot.Id}", lot);
                        lotNode.Children.Add(new JsonNode($"Lot Status: {lot.LotGradingStatus}"));
                        lotNode.Children.Add(new JsonNode($"Is Corner: {lot.IsCorner}"));
                        lotNode.Children.Add(new JsonNode($"RW Distance: {lot.RightOfWaysDistance}"));
                        lotNode.Children.Add(new JsonNode($"Lot Type: {lot.LotType}"));
                        lotNode.Children.Add(new JsonNode($"Finished Floor: {lot.FinishedFloor}"));
                        lotNode.Children.Add(new JsonNode($"Require Easement: {lot.RequiresEasement}"));

                        var sideLotLinesNode = new JsonNode("Side Lot Lines");
                        if (lot.Elements.LotLinesSide != null)
                        {
                            foreach (var lotLineSide in lot.Elements.LotLinesSide)
                            {
                                if (lotLineSide != null)
                                {
                                    // The line object is attached as the node's Value; this is
                                    // what OnItemFocused casts when the user clicks a line.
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
                                        foreach (var segmentPoints in lotLineSide.Segment)
                                        {
                                            // A null point list prints "Segment Points: " with
                                            // nothing after it. [10.5, 20.25] prints "Segment
                                            // Points: 10.5, 20.25".
                                            segmentsNode.Children.Add(new JsonNode($"Segment Points: {string.Join(", ", segmentPoints ?? new List<double>())}"));
                                        }
                                    }
                                    lotLineSideNode.Children.Add(segmentsNode);

                                    var subSegmentsNode = new JsonNode("Sub Segments");
                                    if (lotLineSide.SubSegments != null)
                                    {
                                        foreach (var subSegment in lotLineSide.SubSegments)
                                        {
                                            if (subSegment != null)
                                            {
                                                var subSegmentNode = new JsonNode("Sub-Segment", subSegment);
                                                // Inner point lists are flattened into one comma
                                                // list, so the boundaries between points are lost;
                                                // [[1,2],[3,4]] prints "Points: 1, 2, 3, 4".
                                                // A missing point list or point entry falls back
                                                // to an empty list.
                                                subSegmentNode.Children.Add(new JsonNode($"Points: {string.Join(", ", subSegment.Segment?.SelectMany(p => p ?? new List<double>()) ?? new List<double>())}"));
                                                subSegmentNode.Children.Add(new JsonNode($"Grade: {subSegment.Grade}"));
                                                subSegmentsNode.Children.Add(subSegmentNode);
                                            }
                                        }
                                    }
                                    lotLineSideNode.Children.Add(subSegmentsNode);

                                    var sideSetBackSlopeNode = new JsonNode("Side Setback Slope");
                                    // The nullable slope is passed to string.Join as a single
                                    // value, so 0.02 prints "Slope: 0.02". With no value, the
                                    // group node stays empty.
                                    if (lotLineSide.SideSetbackSlope.HasValue)
                                    {
                                        sideSetBackSlopeNode.Children.Add(new JsonNode($"Slope: {string.Join(", ", lotLineSide.SideSetbackSlope)}"));
                                    }

                                    var sideSetBackElevationNode = new JsonNode("Side Setback Elevation");
                                    if (lotLineSide.SideSetbackElevation != null)
                                    {
                                        // Each elevation entry becomes its own child row.
                                        foreach (var point in lotLineSide.SideSetbackElevation)
                                        {
                                            sideSetBackElevationNode.Children.Add(new JsonNode($"Elevation Points: {string.Join(", ", point)}"));
                                        }
                                    }

                                    // Both setback groups are added after Sub Segments, even when
                                    // they are empty.
                                    lotLineSideNode.Children.Add(sideSetBackSlopeNode);
                                    lotLineSideNode.Children.Add(sideSetBackElevationNode);

                                    sideLotLinesNode.Children.Add(lotLineSideNode);
                                }
                            }
                        }

                        lotNode.Children.Add(sideLotLinesNode);

                        // Central lines get the same rows as side lines but no setback slope or
                        // elevation groups.
                        var centralLotLinesNode = new JsonNode("Central Lot Lines");
                        if (lot.Elements.LotLinesCentral != null)
                        {
                            foreach (var lotLineCentral in lot.Elements.LotLinesCentral)
                            {
                                if (lotLineCentral != null)
                                {
                                    var lotLineSideNode = new JsonNode($"Curve ID: {lotLineCentral.CurveId}", lotLineCentral);
                                    lotLineSideNode.Children.Add(new JsonNode($"Handle ID: {lotLineCentral.HandleId}"));
                                    lotLineSideNode.Children.Add(new JsonNode($"Max Value: {lotLineCentral.MaxValue}"));
                                    lotLineSideNode.Children.Add(new JsonNode($"Min Value: {lotLineCentral.MinValue}"));
                                    lotLineSideNode.Children.Add(new JsonNode($"Line Type: {lotLineCentral.LineType}"));
                                    lotLineSideNode.Children.Add(new JsonNode($"Grade: {lotLineCentral.Grade}"));

                                    lotLineSideNode.Children.Add(new JsonNode($"Feature Line Handle ID: {lotLineCentral.FeatureLineReferenceHandleId}"));

                                    var segmentsNode = new JsonNode("Segments");
                                    if (lotLineCentral.Segment != null)
                                    {
                                        foreach (var segmentPoints in lotLineCentral.Segment)
                                        {
                                            segmentsNode.Children.Add(new JsonNode($"Segment Points: {string.Join(", ", segmentPoints ?? new List<double>())}"));
                                        }
                                    }
                                    lotLineSideNode.Children.Add(segmentsNode);

                                    var subSegmentsNode = new JsonNode("Sub Segments");
                                    if (lotLineCentral.SubSegments != null)
                                    {
                                        foreach (var subSegment in lotLineCentral.SubSegments)
                                        {
                                            if (subSegment != null)
                                            {
                                                var subSegmentNode = new JsonNode("Sub-Segment", subSegment);
                                                // This uses the same flattening as the side-line
                                                // sub-segments, so point boundaries are lost here
                                                // too.
                                                subSegmentNode.Children.Add(new JsonNode($"Points: {string.Join(", ", subSegment.Segment?.SelectMany(p => p ?? new List<double>()) ?? new List<double>())}"));
                                                subSegmentNode.Children.Add(new JsonNode($"Grade: {subSegment.Grade}"));

                                                subSegmentsNode.Children.Add(subSegmentNode);
                                            }
                                        }
                                    }
                                    lotLineSideNode.Children.Add(subSegmentsNode);

                                    centralLotLinesNode.Children.Add(lotLineSideNode);
                                }
                            }
                        }
                        lotNode.Children.Add(centralLotLinesNode);

                        lotsNode.Children.Add(lotNode);
                    }
                }

                blockLotsNode.Children.Add(lotsNode);

                var curbsIdsNode = new JsonNode("Curbs Ids");
                if (blockLots.CurbsIds != null)
                {
                    foreach (var curbId in blockLots.CurbsIds)
                    {
                        // A null curb id is shown as "N/A" rather than an empty row.
                        curbsIdsNode.Children.Add(new JsonNode(curbId ?? "N/A"));
                    }
                }
                blockLotsNode.Children.Add(curbsIdsNode);

                var drainageCheckNode = new JsonNode("Drainage Check");
                if (blockLots.DrainageCheck != null)
                {
                    foreach (var elevation in blockLots.DrainageCheck)
                    {
                        // Each drainage entry is shown through its ToString text.
                        drainageCheckNode.Children.Add(new JsonNode(elevation.ToString()));
                    }
                }
                blockLotsNode.Children.Add(drainageCheckNode);
            }

            // The returned collection always holds exactly this one root node.
            rootNode.Add(blockLotsNode);

            return rootNode;
        }

    }
}
