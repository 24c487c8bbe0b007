using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.Wrappers;
using LORDETEC.Civil3D.Common.Types;
using LORDETEC.Civil3D.Common.Handlers;
using LORDETEC.Civil3D.Common.Extensions;
using global::Dtos;

namespace LORDETEC.Civil3D.Common.Managers
{
    public partial class LabelManager
    {
        private readonly Database _database;
        private readonly Editor _editor;
        private static List<LabelObject> _labelObjects;

        private LabelManager _syncLabelManager;

        public void SetSyncLabelManager(LabelManager syncLabelManager)
        {
            _syncLabelManager = syncLabelManager;
        }

        /// <summary>
        /// A label is added only if it has a valid id and no tracked label already has the same
        /// ObjectId. This keeps one entry per drawing object even when the same id is reported
        /// again.
        /// </summary>
        private void AddLabelWithSync(LabelObject label)
        {
            if (label == null || !label.ObjectId.IsValid) return;
            if (!LabelObjects.Any(l => l.ObjectId == label.ObjectId && l.ObjectId.IsValid))
            {
                LabelObjects.Add(label);
                // Both branches only log; the list is the static LabelObjects either way, and
                // _syncLabelManager only changes the message.
                if (_syncLabelManager != null)
                {
                    GradingFeatureLinesLogger.Instance.LogMessage($"[LabelManager] Added label {label.ObjectId.Handle.Value}. Static LabelObjects count: {LabelObjects.Count}", LogLevel.Info);
                }
                else
                {
                    GradingFeatureLinesLogger.Instance.LogMessage($"[LabelManager] Added label {label.ObjectId.Handle.Value} to static LabelObjects. Count: {LabelObjects.Count}", LogLevel.Info);
                }
            }
        }
        
        /// <summary>
        /// Formats a distance value with appropriate precision, avoiding scientific notation for small numbers
        /// </summary>
        /// <param name="distance">Distance value in feet</param>
        /// <param name="unit">Unit to append (default: "ft")</param>
        /// <returns>Formatted distance string</returns>
        private static string FormatDistance(double distance, string unit = "ft")
        {
            // An exact zero returns early so it never goes through the exponent parse. The result
            // is "0 ft", which IsVerySmallDistance also checks for.
            if (distance == 0.0)
            {
                return $"0 {unit}";
            }
            
            // The sign is removed here and added back onto the formatted text. This lets the
            // rounding and parsing below work on positive values only.
            var isNegative = distance < 0;
            var absoluteDistance = Math.Abs(distance);
            
            // For very small numbers, normalize to avoid scientific notation
            if (absoluteDistance < 0.01)
            {
                // Convert to string with full precision first
                var fullString = absoluteDistance.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
                
                // Find the actual number of decimal places needed
                var decimalIndex = fullString.IndexOf('.');
                if (decimalIndex != -1)
                {
                    var afterDecimal = fullString.Substring(decimalIndex + 1);
                    
                    // Count leading zeros after decimal point
                    var leadingZeros = -1;
                    // leadingZeros is the index of the first non-zero digit after the decimal
                    // point. If every digit is zero it stays -1 and the branch is skipped.
                    for (int i = 0; i < afterDecimal.Length; i++)
                    {
                        if (afterDecimal[i] != '0')
                        {
                            leadingZeros = i;
                            break;
                        }
                    }
                    
                    if (leadingZeros != -1)
                    {
                        // Add one more decimal place for precision
                        var smallDecimalPlaces = leadingZeros + 1;
                        // Rounding before formatting keeps the text and the stored value in
                        // agreement at the chosen number of decimals.
                        var normalizedValue = Math.Round(absoluteDistance * Math.Pow(10, smallDecimalPlaces)) / Math.Pow(10, smallDecimalPlaces);
                        var formattedDistance = normalizedValue.ToString($"F{smallDecimalPlaces}", System.Globalization.CultureInfo.InvariantCulture);
                        return $"{(isNegative ? "-" : "")}{formattedDistance} {unit}";
                    }
                }
            }
            
            // Otherwise derive the precision from the exponent
            var sciMatch = System.Text.RegularExpressions.Regex.Match(
                absoluteDistance.ToString("E", System.Globalization.CultureInfo.InvariantCulture), 
                @"^(\d+\.?\d*)e([+-]\d+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            // The fallback is reached only if the "E" text does not match the pattern, such as for
            // a non-finite value. It prints the raw value with the default culture.
            if (!sciMatch.Success)
            {
                // Fallback for non-scientific notation
                var fallbackString = $"{(isNegative ? "-" : "")}" + absoluteDistance + $" {unit}";
                return fallbackString;
            }
            
            var exponent = int.Parse(sciMatch.Groups[2].Value);

            // Special logic for values with negative exponents
            int decimalPlaces;
            // Exponent -2 or lower uses 2 decimals: 0.05 shows "0.05 ft", and 0.00001 rounds to
            // "0.00", which trims to "0 ft". Exponent -1 uses 1 decimal: 0.5 shows "0.5 ft".
            // Exponent 0 or 1 uses 1 decimal: 12.34 shows "12.3 ft". Exponent 2 or higher uses 0
            // decimals: 250.6 shows "251 ft".
            if (exponent < -1)
            {
                decimalPlaces = 2;
            }
            else if (exponent < 0)
            {
                decimalPlaces = 1;
            }
            else if (exponent >= 2)
            {
                decimalPlaces = 0;
            }
            else
            {
                decimalPlaces = 1;
            }

            var formattedSingle = Math.Round(absoluteDistance * Math.Pow(10, decimalPlaces)) / Math.Pow(10, decimalPlaces);
            // With decimals, trailing zeros and then a bare point are trimmed. "0.00" becomes "0",
            // and "3.0" becomes "3"; with none, "100" stays "100".
            var preciseDistance = formattedSingle.ToString($"F{decimalPlaces}", System.Globalization.CultureInfo.InvariantCulture);
            if (decimalPlaces > 0)
                preciseDistance = preciseDistance.TrimEnd('0').TrimEnd('.');
            return $"{(isNegative ? "-" : "")}{preciseDistance} {unit}";
        }
        
        /// <summary>
        /// Checks if a distance value would format to "0 ft" with the standard formatting
        /// </summary>
        /// <param name="distance">Distance value to check</param>
        /// <returns>True if the distance is very small and would display as "0 ft"</returns>
        private static bool IsVerySmallDistance(double distance)
        {
            // Zero displays as "0 ft" too, so an exact-zero distance gets the minimum radius in
            // DrawLabelCircleWithLayer rather than a radius of zero.
            if (distance == 0.0)
                return true;
                
            // Test with the formatted string to see if it rounds to 0 ft
            var formatted = FormatDistance(distance, "ft");
            // The result depends on FormatDistance output, so this list must be kept in step with
            // it. Any change to its rounding or trimming changes which distances count as very
            // small.
            return formatted == "0 ft" || formatted == "-0 ft" || 
                   formatted == "0.0 ft" || formatted == "-0.0 ft" ||
                   formatted == "0.00 ft" || formatted == "-0.00 ft" ||
                   formatted == "0.000 ft" || formatted == "-0.000 ft" ||
                   formatted == "0.0000 ft" || formatted == "-0.0000 ft" ||
                   formatted == "0.00000 ft" || formatted == "-0.00000 ft" ||
                   formatted == "0.000000 ft" || formatted == "-0.000000 ft";
        }

        /// <summary>
        /// This list is static and shared by every LabelManager instance. It is created lazily on
        /// first access and replaced by ResetLabels.
        /// </summary>
        public static List<LabelObject> LabelObjects
        {
            get
            {
                if (_labelObjects == null)
                {
                    _labelObjects = new List<LabelObject>();
                }
                return _labelObjects;
            }
            private set
            {
                _labelObjects = value;
            }
        }

        /// <summary>
        /// Points are compared within DocumentManager.GlobalEqualPointTolerance rather than by
        /// exact equality.
        /// </summary>
        private CustomPoint3dComparer comparor = new CustomPoint3dComparer(
            DocumentManager.GlobalEqualPointTolerance,
            false);

        public LabelManager(Database database, Editor editor)
        {
            _database = database;
            _editor = editor;
        }
        
        /// <summary>
        /// This marks an existing curve by copying it onto the error layer. labelId is
        /// ObjectId.Null when the id is not a Curve, when a similar label already exists, or when
        /// the clone fails. The caller must already have a top transaction open.
        /// </summary>
        public void AddCurveLabelWithLayer(ObjectId curveId, string invalidLayerName, Color color, out ObjectId labelId, 
            ObjectId? associatedEdgeId = null, ProcessType attributeType = ProcessType.All)
        {
            Transaction trans = _editor.Document.TransactionManager.TopTransaction;
            // Retrieve the curve by its ObjectId
            if (trans.GetObject(curveId, OpenMode.ForRead) is not Curve curve)
            {
                labelId = ObjectId.Null;
                return;
            }
            var layerManager = new LayerManager(_database, _editor);
            // Ensure the specified layer exists
            layerManager.EnsureLayerExists(trans, invalidLayerName, color, LineWeight.LineWeight090);

            // The start and end points are captured so that later curve labels with the same
            // endpoints on the same layer can be recognised as duplicates.
            var newCurveLabel = new CurveLabelObject
            {
                StartPoint = curve.StartPoint.ToPoint3dWrapper(),
                EndPoint = curve.EndPoint.ToPoint3dWrapper(),
                Layer = invalidLayerName
            };
            if (LabelObjects.Any(lo => lo.Layer == invalidLayerName &&
            newCurveLabel.ObjectId.IsValid &&
            !newCurveLabel.ObjectId.IsErased &&
            lo.IsSimilar(newCurveLabel)))
            {
                GradingFeatureLinesLogger.Debug("\nA similar curve label already exists in the invalid layer.\n");
                labelId = ObjectId.Null;
                return;
            }

            // If not, create a new curve label by cloning the existing curve
            using (Curve newCurveLabelClone = curve.Clone() as Curve)
            {
                if (newCurveLabelClone == null)
                {
                    labelId = ObjectId.Null;
                    return;
                }
                // Set the layer for the new curve
                newCurveLabelClone.Layer = invalidLayerName;

                // Add the new curve to the model space
                var transLocal = _editor.Document.TransactionManager.TopTransaction;
                var blockTable = (BlockTable)transLocal.GetObject(_database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transLocal.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                modelSpace.AppendEntity(newCurveLabelClone);
                // The new entity must be registered with the same transaction that opened model
                // space, so the transaction commits or aborts it together with the rest.
                trans.AddNewlyCreatedDBObject(newCurveLabelClone, true);

                // Store the new curve's ObjectId in the CurveLabelObject
                newCurveLabel.ObjectId = newCurveLabelClone.ObjectId;

                labelId = newCurveLabel.ObjectId;
                AddLabelWithSync(newCurveLabel);
            }
            
            // Register attribute synchronization if edge ID and attribute type are provided
            if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All && labelId.IsValid)
            {
                LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
            }
        }

        /// <summary>
        /// This works like AddCurveLabelWithLayer but takes the curve object directly. exists is
        /// true when a matching live label on the same layer is reused instead of drawn.
        /// </summary>
        public void DrawCurveLabelWithLayer(Curve curve, string invalidLayerName, Color color, out ObjectId labelId, out bool exists,
            ObjectId? associatedEdgeId = null, ProcessType attributeType = ProcessType.All)
        {
            Transaction trans = _editor.Document.TransactionManager.TopTransaction;
            var layerManager = new LayerManager(_database, _editor);
            // Ensure the specified layer exists
            layerManager.EnsureLayerExists(trans, invalidLayerName, color, LineWeight.LineWeight090);

            exists = false;

            // Initialize the CurveLabelObject with the current curve's start and end points
            var newCurveLabel = new CurveLabelObject
            {
                StartPoint = curve.StartPoint.ToPoint3dWrapper(),
                EndPoint = curve.EndPoint.ToPoint3dWrapper(),
                Layer = invalidLayerName
            };

            // Check if a similar CurveLabelObject already exists in LabelObjects
            if (LabelObjects.Any())
            {
                var existingSimilarLabel = LabelObjects
                    .FirstOrDefault(lo => lo.Layer == invalidLayerName && lo.IsSimilar(newCurveLabel));

                // A matching entry whose drawing object has been erased is not reused, so a fresh
                // copy is drawn in its place.
                if (existingSimilarLabel is { ObjectId.IsValid: true, ObjectId.IsErased: false })
                {
                    GradingFeatureLinesLogger.Debug("\nA similar curve label already exists in the invalid layer.\n");
                    labelId = existingSimilarLabel.ObjectId;
                    exists = true;
                    
                    // Register attribute synchronization for existing label too
                    if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All)
                    {
                        LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
                    }
                    
                    return;
                }
            }

            // If no similar curve label exists, create a new curve label by cloning the existing curve
            if (curve == null)
            {
                GradingFeatureLinesLogger.Debug($"\nWarning: Cannot create curve label - curve parameter is null\n");
                labelId = ObjectId.Null;
                return;
            }

            using (Curve newCurveLabelClone = curve.Clone() as Curve)
            {
                if (newCurveLabelClone == null)
                {
                    labelId = ObjectId.Null;
                    return;
                }
                // Set the new curve's properties
                newCurveLabelClone.Layer = invalidLayerName;

                // Append the new curve to the model space
                var transLocal = _editor.Document.TransactionManager.TopTransaction;
                var blockTable = (BlockTable)transLocal.GetObject(_database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)transLocal.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                modelSpace.AppendEntity(newCurveLabelClone);
                trans.AddNewlyCreatedDBObject(newCurveLabelClone, true);

                // Store the new curve's ObjectId in the CurveLabelObject
                newCurveLabel.ObjectId = newCurveLabelClone.ObjectId;

                labelId = newCurveLabel.ObjectId;

                // Add the new CurveLabelObject to LabelObjects
                AddLabelWithSync(newCurveLabel);
            }
            
            // Register attribute synchronization if edge ID and attribute type are provided
            if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All && labelId.IsValid)
            {
                LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
            }
        }
        
        /// <summary>
        /// This draws a circle marker at an error point. Unless the label will be linked to an
        /// edge, an existing live circle at the same centre on the same layer is reused.
        /// </summary>
        public void DrawLabelCircleWithLayer(PointDistanceError intersectionPoint, string layerName,
            Color color, out ObjectId labelId, ObjectId? associatedEdgeId = null, ProcessType attributeType = ProcessType.All)
        {
            // Create a new CircleLabelObject
            var newCircleLabel = new CircleLabelObject
            {
                Center = intersectionPoint.Point, // Ensure Point3dWrapper is correctly set
                Layer = layerName
            };

            // Retrieve the current transaction manager
            var trans = _editor.Document.TransactionManager.TopTransaction;

            // Check if a similar circle already exists in the specified layer
            
            // Only skip similarity check if ALL of these conditions are met:
            // 1. We have an associated edge ID (meaning there will be attributes added to track this label)
            // 2. We have a valid attribute type (meaning we're actually going to track this label)
            // 3. These both indicate that we will immediately track this label after creation
            bool shouldSkipSimilarityCheck = associatedEdgeId is { IsValid: true } && 
                                           attributeType != ProcessType.All;
                                           
            var existingLabel = LabelObjects
                .FirstOrDefault(lo => lo.Layer == layerName && 
                    lo.ObjectId.IsValid &&
                    !lo.ObjectId.IsErased &&
                                     lo.IsSimilar(newCircleLabel)); // Uses Distance Threshold

            if (!shouldSkipSimilarityCheck && existingLabel != null)
            {
                // Debugging Information
                GradingFeatureLinesLogger.Debug("\nA similar circle label already exists in the specified layer.\n");

                // Ensure existingLabel.ObjectId is valid before associating it
                labelId = existingLabel.ObjectId;

                // Register attribute synchronization
                if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All)
                {
                    LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
                }
                
                return;
            }

            // Proceed to create a new circle label if no similar label exists
            var blockTable =
                (BlockTable)trans.GetObject(_database.BlockTableId, OpenMode.ForRead);
            var blockTableRecord =
                (BlockTableRecord)trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            // Determine the radius of the circle
            double radius;
            // A distance that displays as "0 ft" would give a near-zero radius if doubled. A fixed
            // minimum radius keeps the marker visible instead.
            if (IsVerySmallDistance(intersectionPoint.Distance))
            {
                // For very small distances that would display as "0 ft", use a noticeable minimum radius
                // This ensures the circle is visible and will display a meaningful error distance
                radius = 0.00008;
            }
            else
            {
                // For normal distances, scale the radius with the distance
                radius = intersectionPoint.Distance * 2;
            }

            using (Circle circle = new Circle(
                intersectionPoint.Point.GetAutocadPoint3d(),
                Autodesk.AutoCAD.Geometry.Vector3d.ZAxis,
                radius))
            {
                var layerManager = new LayerManager(_database, _editor);
                // Ensure the specified layer exists
                layerManager.EnsureLayerExists(trans, layerName, color, LineWeight.LineWeight090);

                circle.Layer = layerName;
                circle.Color = color;

                // Append the circle to the block table record
                blockTableRecord.AppendEntity(circle);
                trans.AddNewlyCreatedDBObject(circle, true);

                // Assign the ObjectId to the new label object
                newCircleLabel.ObjectId = circle.ObjectId;

                // Store the ObjectId of the created circle
                labelId = newCircleLabel.ObjectId;

                // Add the new label to the tracking list
                AddLabelWithSync(newCircleLabel);
            }
            
            // Register attribute synchronization if edge ID and attribute type are provided
            if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All && labelId.IsValid)
            {
                LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
            }
        }

        /// <summary>
        /// This draws a fixed-size square marker centred on the point. An existing live square at
        /// the same centre on the same layer is always reused, including when an edge link is
        /// supplied.
        /// </summary>
        public void DrawLabelSquareWithLayer(Point3dWrapper point, string layerName, Color color, out ObjectId labelId,
            ObjectId? associatedEdgeId = null, ProcessType attributeType = ProcessType.All)
        {
            // Create a new label object with label geometry info.
            var newSquareLabel = new SquareLabelObject
            {
                Center = point, // Ensure Point3dWrapper is correctly set
                Layer = layerName
            };

            // Check if a similar square already exists in the specified layer
            var existingLabel = LabelObjects
                .FirstOrDefault(lo => lo.Layer == layerName &&
                                    lo.ObjectId.IsValid &&
                                    !lo.ObjectId.IsErased &&
                                     lo.IsSimilar(newSquareLabel)); // Uses Distance Threshold

            if (existingLabel != null)
            {
                // Debugging Information
                GradingFeatureLinesLogger.Debug("\nA similar square label already exists in the specified layer.\n");

                // Ensure existingLabel.ObjectId is valid before associating it
                labelId = existingLabel.ObjectId;
                
                // Register attribute synchronization
                if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All)
                {
                    LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
                }
                
                return;
            }

            // Proceed to create a new square label if no similar label exists
            var trans = _editor.Document.TransactionManager.TopTransaction;
            var blockTable =
                (BlockTable)trans.GetObject(_database.BlockTableId, OpenMode.ForRead);
            var blockTableRecord =
                (BlockTableRecord)
                trans.GetObject(
                    blockTable[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite);

            // Define the side length of the square
            double sideLength = 0.0004; // Adjust as needed

            // Calculate the four vertices of the square
            Point3d pt = point.GetAutocadPoint3d();
            // The square is 0.0004 on each side, so each corner sits 0.0002 from the centre in X
            // and Y. Z is kept from the point, but a Polyline uses 2D vertices, so the square lies
            // at its default elevation.
            Point3d pt1 = new Point3d(pt.X - sideLength / 2, pt.Y - sideLength / 2, pt.Z); // Bottom-left
            Point3d pt2 = new Point3d(pt.X + sideLength / 2, pt.Y - sideLength / 2, pt.Z); // Bottom-right
            Point3d pt3 = new Point3d(pt.X + sideLength / 2, pt.Y + sideLength / 2, pt.Z); // Top-right
            Point3d pt4 = new Point3d(pt.X - sideLength / 2, pt.Y + sideLength / 2, pt.Z); // Top-left

            using (Polyline pline = new Polyline())
            {
                // Add vertices in sequence: bottom-left -> bottom-right -> top-right -> top-left -> close loop
                pline.AddVertexAt(0, new Point2d(pt1.X, pt1.Y), 0, 0, 0);
                pline.AddVertexAt(1, new Point2d(pt2.X, pt2.Y), 0, 0, 0);
                pline.AddVertexAt(2, new Point2d(pt3.X, pt3.Y), 0, 0, 0);
                pline.AddVertexAt(3, new Point2d(pt4.X, pt4.Y), 0, 0, 0);
                pline.Closed = true; // Close the polyline to form a complete square

                var layerManager = new LayerManager(_database, _editor);
                // Ensure the specified layer exists
                layerManager.EnsureLayerExists(trans, layerName, color, LineWeight.LineWeight090);

                pline.Layer = layerName;
                pline.Color = color;

                // Append the polyline to the block table record
                blockTableRecord.AppendEntity(pline);
                trans.AddNewlyCreatedDBObject(pline, true);

                // Assign the ObjectId to the new label object
                newSquareLabel.ObjectId = pline.ObjectId;

                // Store the ObjectId of the created square
                labelId = newSquareLabel.ObjectId;

                AddLabelWithSync(newSquareLabel);
            }
            
            // Register attribute synchronization if edge ID and attribute type are provided
            if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All && labelId.IsValid)
            {
                LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
            }
        }

        /// <summary>
        /// This rebuilds tracking entries for error curves already in the drawing, such as after a
        /// reload. Ids that are not Curves are skipped. Endpoints are not recorded, so these
        /// entries match later curve labels only through their ObjectId.
        /// </summary>
        public void AddExistingErrorLabels(List<ObjectId> errorLabels)
        {
            if (errorLabels == null || !errorLabels.Any())
            {
                return;
            }

            // Use DocumentManager.ActiveDocument for UI-driven updates
            using (var ctx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "AddExistingErrorLabels"))
            {
                foreach (var labelId in errorLabels)
                {
                    // The top transaction is the one opened by ctx just above, so it is assumed to
                    // be present here.
                    var trans = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                    var curve = trans.GetObject(labelId, OpenMode.ForRead) as Curve;

                    if (curve == null)
                        continue;

                    var newLabel = new CurveLabelObject
                    {
                        ObjectId = labelId,
                        Layer = curve.Layer
                    };

                    AddLabelWithSync(newLabel);
                }

                ctx.Complete();
            }
        }

        public void ClearErasedLabels()
        {
            // Only entries whose objects are erased are dropped. The list is rebuilt rather than
            // edited in place.
            _labelObjects = LabelObjects
                .Where(o => !o.ObjectId.IsErased)
                .ToList();
        }

        /// <summary>
        /// The text is placed with its colour coming from the layer, and it is not added to
        /// LabelObjects. It is therefore never deduplicated and is not erased by ClearLabels.
        /// </summary>
        public void AddTextLabelWithLayer(string text, Point3dWrapper position, double height, string layerName,
            Color color, LineWeight lineWeight = LineWeight.LineWeight090)
        {
            var trans = _database.TransactionManager.TopTransaction;
            var blockTable = (BlockTable)trans.GetObject(_database.BlockTableId, OpenMode.ForRead);
            var blockTableRecord = (BlockTableRecord)trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            var layerManager = new LayerManager(_database, _editor);
            layerManager.EnsureLayerExists(trans, layerName, color, lineWeight);

            var dbText = new DBText
            {
                Position = position.GetAutocadPoint3d(),
                Height = height,
                TextString = text,
                Layer = layerName
                // Color is inherited from the layer
            };

            blockTableRecord.AppendEntity(dbText);
            trans.AddNewlyCreatedDBObject(dbText, true);
        }

        /// <summary>
        /// Creates a leader label with text that points to a specific target location.
        /// Uses an MLeader (multileader).
        /// </summary>
        /// <param name="targetPoint">The point the leader should point to</param>
        /// <param name="labelPosition">The position of the text label</param>
        /// <param name="layerName">The layer to place the label on</param>
        /// <param name="color">The color for the label</param>
        /// <param name="labelId">Output: The ObjectId of the created MLeader</param>
        /// <param name="associatedEdgeId">Optional: Associate with an edge for tracking</param>
        /// <param name="attributeType">The process type for event monitoring</param>
        public void CreateLeaderLabel<T>(T errorData, Point3dWrapper targetPoint, Point3dWrapper labelPosition, string layerName, Color color, 
            out ObjectId labelId, ObjectId? associatedEdgeId = null, 
            ProcessType attributeType = ProcessType.Overlaps, string customTitle = null, string customDescription = null)
            where T : class
        {
            CreateMLeaderLabel(errorData, targetPoint, labelPosition, layerName, color, 
                out labelId, associatedEdgeId, attributeType, customTitle, customDescription);
        }

        /// <summary>
        /// Draws the multileader for <see cref="CreateLeaderLabel{T}"/>: its arrow at the target
        /// point and its text at the label position, on the layer (made when missing) in the
        /// given colour, through the current top transaction. The text is the custom title, else
        /// one made from the error data (an overlap gives its type and length, an operation result
        /// its Value, a string itself),
        /// and the custom description on a second line. The label is tracked like the other
        /// labels and, with an edge, tied to it for the process type.
        /// </summary>
        private void CreateMLeaderLabel<T>(T errorData, Point3dWrapper targetPoint, Point3dWrapper labelPosition, string layerName, Color color,
            out ObjectId labelId, ObjectId? associatedEdgeId, ProcessType attributeType, string customTitle, string customDescription)
            where T : class
        {
            labelId = ObjectId.Null;
            if (targetPoint == null || labelPosition == null)
                return;

            try
            {
                string title = customTitle ?? (errorData switch
                {
                    OverlapSegmentDto overlap => $"{GetOverlapTypeTitle(overlap.OverlapType)}\\P{FormatDistance(overlap.OverlapLength, "ft")}",
                    string text => text,
                    Dtos.OperationResult result => result.Value.ToString(),
                    null => string.Empty,
                    _ => errorData.ToString()
                });
                string labelText = string.IsNullOrEmpty(customDescription) ? title : $"{title}\\P{customDescription}";

                var trans = _database.TransactionManager.TopTransaction;
                var blockTable = (BlockTable)trans.GetObject(_database.BlockTableId, OpenMode.ForRead);
                var modelSpace = (BlockTableRecord)trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                new LayerManager(_database, _editor).EnsureLayerExists(trans, layerName, color, LineWeight.LineWeight090);

                var leader = new MLeader();
                leader.SetDatabaseDefaults(_database);
                leader.Layer = layerName;
                leader.Color = color;
                leader.MText = new MText
                {
                    Location = labelPosition.GetAutocadPoint3d(),
                    TextHeight = 0.0008,
                    Contents = labelText,
                    Layer = layerName,
                    Color = color,
                    Attachment = AttachmentPoint.BottomLeft
                };
                leader.AddLeaderLine(targetPoint.GetAutocadPoint3d());
                modelSpace.AppendEntity(leader);
                trans.AddNewlyCreatedDBObject(leader, true);
                labelId = leader.ObjectId;

                AddLabelWithSync(new TextLabelObject
                {
                    ObjectId = labelId,
                    Layer = layerName,
                    Position = labelPosition,
                    Text = labelText
                });
                if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All)
                {
                    LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError creating leader label: {ex.Message}\n");
                labelId = ObjectId.Null;
            }
        }

        /// <summary>
        /// Creates a descriptive label for overlap errors showing error type and distance
        /// </summary>
        /// <param name="overlapError">The overlap error data</param>
        /// <param name="position">Position for the label</param>
        /// <param name="layerName">Layer to place the label on</param>
        /// <param name="color">Color of the label</param>
        /// <param name="labelId">Output ObjectId of created label</param>
        /// <param name="associatedEdgeId">Optional edge association</param>
        /// <param name="attributeType">Process type for attributes</param>
        public void CreateDescriptiveOverlapLabel(
            OverlapSegmentDto overlapError,
            Point3dWrapper position,
            string layerName,
            Color color,
            out ObjectId labelId,
            ObjectId? associatedEdgeId = null,
            ProcessType attributeType = ProcessType.Overlaps)
        {
            // labelId is set first, so every early return and every failure yields ObjectId.Null.
            labelId = ObjectId.Null;
            
            if (overlapError == null)
                return;
                
            try
            {
                // Format the overlap distance using existing logic
                string formattedDistance = FormatDistance(overlapError.OverlapLength, "ft");
                
                // Create descriptive text based on overlap type - SIMPLE MULTILINE
                string overlapTypeTitle = GetOverlapTypeTitle(overlapError.OverlapType);
                // "\P" is the MText paragraph break, which puts the title and the distance on
                // separate lines.
                string labelText = $"{overlapTypeTitle}\\P{formattedDistance}";
                
                // Get the current transaction and model space
                var trans = _database.TransactionManager.TopTransaction;
                var blockTable = (BlockTable)trans.GetObject(_database.BlockTableId, OpenMode.ForRead);
                var blockTableRecord = (BlockTableRecord)trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                
                // Ensure the layer exists
                var layerManager = new LayerManager(_database, _editor);
                layerManager.EnsureLayerExists(trans, layerName, color, LineWeight.LineWeight090);
                
                // Create a new multiline text (MText) for the descriptive label
                MText multilineText = null;
                bool success = false;
                
                // The inner finally disposes the MText only if it never reached the database. Once
                // AddNewlyCreatedDBObject succeeds, the transaction owns it.
                try
                {
                    multilineText = new MText
                    {
                        Location = position.GetAutocadPoint3d(),
                        TextHeight = 0.0008,
                        Contents = labelText,
                        Layer = layerName,
                        Color = color,
                        Attachment = AttachmentPoint.MiddleCenter // Center alignment
                        // Width not set - let it auto-size naturally to prevent textbox appearance
                    };
                    
                    // Add to the block table record
                    blockTableRecord.AppendEntity(multilineText);
                    trans.AddNewlyCreatedDBObject(multilineText, true);
                    
                    success = true;
                    
                    // Create text label object for tracking
                    var newTextLabel = new TextLabelObject
                    {
                        ObjectId = multilineText.ObjectId,
                        Layer = layerName,
                        Position = position,
                        Text = labelText // Store the FULL MULTILINE TEXT for comparison consistency
                    };
                    
                    // Store the ObjectId
                    labelId = multilineText.ObjectId;
                    
                    // Add to tracking list
                    AddLabelWithSync(newTextLabel);
                    
                    // Register attribute synchronization if edge ID provided
                    if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All)
                    {
                        LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
                    }
                    
                    GradingFeatureLinesLogger.Debug($"\nCreated descriptive overlap label: {overlapTypeTitle} - {formattedDistance}\n");
                }
                finally
                {
                    // Clean up if there was an error
                    if (!success && multilineText != null)
                    {
                        try
                        {
                            multilineText.Dispose();
                        }
                        catch
                        {
                            // Ignore disposal errors
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError creating descriptive overlap label: {ex.Message}\n");
                labelId = ObjectId.Null;
            }
        }

        /// <summary>
        /// Gets the display title for an overlap error type
        /// </summary>
        /// <param name="overlapType">The overlap error type</param>
        /// <returns>Display title for the overlap type</returns>
        private string GetOverlapTypeTitle(OverlapErrorType overlapType)
        {
            return overlapType switch
            {
                OverlapErrorType.GeomtricalError => "Geometrical Overlap",
                OverlapErrorType.FullyEnclosed => "Fully Enclosed",
                OverlapErrorType.PartialOverlap => "Partial Overlap",
                OverlapErrorType.Overlap => "Generic Overlap",
                _ => "Overlap Error"
            };
        }
        
        /// <summary>
        /// Creates MS Paint-style multi-line labels with advanced formatting
        /// </summary>
        /// <param name="overlapError">The overlap error data</param>
        /// <param name="position">Position for the label</param>
        /// <param name="layerName">Layer to place the label on</param>
        /// <param name="color">Label color (used as fallback)</param>
        /// <param name="labelId">Output ObjectId of created label</param>
        /// <param name="associatedEdgeId">Optional edge association</param>
        /// <param name="attributeType">Process type for attributes</param>
        /// <param name="useAdvancedStyling">Whether to use advanced MS Paint-style formatting</param>
        public void CreateStyledOverlapLabel(
            OverlapSegmentDto overlapError,
            Point3dWrapper position,
            string layerName,
            Color color,
            out ObjectId labelId,
            ObjectId? associatedEdgeId = null,
            ProcessType attributeType = ProcessType.Overlaps,
            bool useAdvancedStyling = true)
        {
            labelId = ObjectId.Null;
            
            if (overlapError == null)
                return;
                
            try
            {
                // Format the overlap distance using existing logic
                string formattedDistance = FormatDistance(overlapError.OverlapLength, "ft");
                
                // Create descriptive text based on overlap type
                string overlapTypeTitle = GetOverlapTypeTitle(overlapError.OverlapType);
                
                // Build styled text with MS Paint-style formatting - SIMPLE MULTILINE
                string labelText;
                
                if (useAdvancedStyling)
                {
                    // Advanced styling - separate lines for error title and distance
                    // Error title is Tahoma, Bold; distance is standard Tahoma
                    switch (overlapError.OverlapType)
                    {
                        case OverlapErrorType.GeomtricalError:
                            // These are inline MText codes: \f sets the font with bold on or off,
                            // \C sets an AutoCAD colour index, and the braces limit each format to
                            // its own line. They override the entity colour, which applies only in
                            // the default case.
                            labelText = $"{{\\fTahoma|b1;\\C1;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;\\C2;{formattedDistance}}}";
                            break;
                            
                        case OverlapErrorType.FullyEnclosed: // Exact Overlap
                            labelText = $"{{\\fTahoma|b1;\\C4;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;\\C2;{formattedDistance}}}";
                            break;
                            
                        case OverlapErrorType.PartialOverlap:
                            labelText = $"{{\\fTahoma|b1;\\C6;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;\\C2;{formattedDistance}}}";
                            break;
                            
                        case OverlapErrorType.Overlap:
                            labelText = $"{{\\fTahoma|b1;\\C3;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;\\C2;{formattedDistance}}}";
                            break;
                            
                        default:
                            labelText = $"{{\\fTahoma|b1;{overlapTypeTitle}}}\\P{{\\fTahoma|b0;{formattedDistance}}}";
                            break;
                    }
                }
                else
                {
                    // Simple multi-line text
                    labelText = $"{overlapTypeTitle}\\P{formattedDistance}";
                }
                
                // Get the current transaction and model space
                var trans = _database.TransactionManager.TopTransaction;
                var blockTable = (BlockTable)trans.GetObject(_database.BlockTableId, OpenMode.ForRead);
                var blockTableRecord = (BlockTableRecord)trans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                
                // Ensure the layer exists
                var layerManager = new LayerManager(_database, _editor);
                layerManager.EnsureLayerExists(trans, layerName, color, LineWeight.LineWeight090);
                
                // Create a new multiline text (MText) for the styled label
                MText multilineText = null;
                bool success = false;
                
                try
                {
                    multilineText = new MText
                    {
                        Location = position.GetAutocadPoint3d(),
                        TextHeight = 0.0008,
                        Contents = labelText,
                        Layer = layerName,
                        Color = color, // Fallback color
                        Attachment = AttachmentPoint.MiddleCenter, // Center alignment for easier reading
                        Width = 0.008 // Set a wider width to prevent textbox appearance at small scales
                    };
                    
                    // Add to the block table record
                    blockTableRecord.AppendEntity(multilineText);
                    trans.AddNewlyCreatedDBObject(multilineText, true);
                    
                    success = true;
                    
                    // Create text label object for tracking
                    var newTextLabel = new TextLabelObject
                    {
                        ObjectId = multilineText.ObjectId,
                        Layer = layerName,
                        Position = position,
                        Text = labelText // Store the FULL MULTILINE TEXT for comparison consistency
                    };
                    
                    // Store the ObjectId
                    labelId = multilineText.ObjectId;
                    
                    // Add to tracking list
                    AddLabelWithSync(newTextLabel);
                    
                    // Register attribute synchronization if edge ID provided
                    if (associatedEdgeId is { IsValid: true } && attributeType != ProcessType.All)
                    {
                        LabelObjectEventMonitor.RegisterLabel(labelId, (ObjectId)associatedEdgeId, attributeType);
                    }
                    
                    GradingFeatureLinesLogger.Debug($"\nCreated overlap label: {overlapTypeTitle} - {formattedDistance}\n");
                }
                finally
                {
                    // Clean up if there was an error
                    if (!success && multilineText != null)
                    {
                        try
                        {
                            multilineText.Dispose();
                        }
                        catch
                        {
                            // Ignore disposal errors
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Debug($"\nError creating styled overlap label: {ex.Message}\n");
                labelId = ObjectId.Null;
            }
        }

        /// <summary>
        /// This replaces the list without erasing drawing objects or clearing event tracking.
        /// </summary>
        public static void ResetLabels()
        {
            LabelObjects = new List<LabelObject>();
        }

        public static int GetLabelsCount()
        {
            return LabelObjects.Count;
        }

        /// <summary>
        /// This returns the shared list itself, so changes made by the caller affect every manager.
        /// </summary>
        public static List<LabelObject> GetLabels()
        {
            return LabelObjects;
        }

        // Method to clear all label objects
        public void ClearLabels()
        {
            // Handle case when document is being closed or transaction manager is terminated
            try
            {
                // Check if document is being closed or transaction manager is invalid
                if (DocumentManager.IsDocumentCloseOrShutdownInProgress || DocumentManager.ActiveDocument?.Database == null)
                {
                    // Document is being closed or transaction manager is terminated
                    // Instead of trying to erase labels, just clear the static references
                    ClearReferencesAfterDocumentClose();
                    return;
                }

                // Normal operation: erase labels within a transaction
                // Get all label IDs before clearing
                var labelIds = LabelObjects.Select(l => l.ObjectId).Where(id => id.IsValid).ToList();
                
                // Clear event monitoring for all labels
                if (labelIds.Count > 0)
                {
                    LabelObjectEventMonitor.UnregisterLabelsBatch(labelIds);
                }
                
                using (var ctx = TransactionContext.StartTransaction(DocumentManager.ActiveDocument, "ClearLabels"))
                {
                    // A copy is enumerated because the finally block removes each entry from
                    // LabelObjects.
                    foreach (var label in LabelObjects.ToList()) // Create a copy of the list for enumeration
                    {
                        var trans = DocumentManager.ActiveDocument?.Database?.TransactionManager?.TopTransaction;
                        try
                        {
                            if (trans != null && label.ObjectId.IsValid && !label.ObjectId.IsErased)
                            {
                                var entity = trans.GetObject(label.ObjectId, OpenMode.ForWrite) as Entity;
                                entity?.Erase();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Log the exception and continue with the next label
                            GradingFeatureLinesLogger.Instance.LogMessage($"Failed to erase label (ObjectId: {label.ObjectId}): {ex}", LogLevel.Warning);
                        }
                        finally
                        {
                            // Ensure the label is removed from the list
                            LabelObjects.Remove(label);
                        }
                    }
                    
                    ctx.Complete();
                }
            }
            catch (System.Runtime.InteropServices.COMException comEx) when (comEx.ErrorCode == -2147352567) // 0x80020009 - Repository unavailable
            {
                // Transaction manager is terminated or repository is gone - document closing
                GradingFeatureLinesLogger.Instance.LogMessage("Repository unavailable - clearing labels without transaction processing", LogLevel.Info);
                ClearReferencesAfterDocumentClose();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception acadEx)
            {
                // Handle specific AutoCAD runtime exceptions that can occur during document closing
                if (acadEx.Message.Contains("repository is unavailable") || 
                    acadEx.Message.Contains("transaction manager") ||
                    acadEx.Message.Contains("Database is disposed"))
                {
                    GradingFeatureLinesLogger.Instance.LogMessage($"AutoCAD runtime exception during label clearing: {acadEx.Message} - clearing references safely", LogLevel.Info);
                    ClearReferencesAfterDocumentClose();
                }
                else
                {
                    GradingFeatureLinesLogger.Instance.LogMessage($"AutoCAD runtime exception while clearing labels: {acadEx.Message}", LogLevel.Warning);
                    // Still clear references to prevent memory leaks
                    LabelObjects.Clear();
                }
            }
            catch (Exception ex)
            {
                // Log any other unexpected exceptions
                GradingFeatureLinesLogger.Instance.LogMessage($"Unexpected exception while clearing labels: {ex.Message}", LogLevel.Warning);
                // Still clear references to prevent memory leaks
                LabelObjects.Clear();
            }
        }

        /// <summary>
        /// Clears references after document close to prevent accessing terminated transaction manager
        /// </summary>
        internal int ClearReferencesAfterDocumentClose()
        {
            // Clear the static list without trying to erase individual labels
            int labelCount = LabelObjects.Count;
            
            // Clear event monitoring without database operations
            LabelObjectEventMonitor.ClearAllTracking();
            
            LabelObjects.Clear();
            return labelCount;
        }

        /// <summary>
        /// Refresh label event handlers after user commands to ensure 
        /// label changes are properly detected for attribute synchronization
        /// </summary>
        public void RefreshLabelEventHandlersAfterCommand()
        {
            try
            {
                // Refresh only when at least one tracked label is still present
                foreach (var labelObj in LabelObjects)
                {
                    if (labelObj.ObjectId.IsValid && !labelObj.ObjectId.IsErased)
                    {
                        LabelObjectEventMonitor.RefreshLabelEventHandlersAfterCommand();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage($"Error refreshing label event handlers: {ex.Message}", LogLevel.Warning);
            }
        }

        public void RecreateLabelsFromInvalidAttributes(List<EdgeWrapperBase> edges, List<ProcessType> processTypes)
        {
            if (edges == null || processTypes == null || !edges.Any() || !processTypes.Any())
                return;
                
            try
            {
                // Collect the invalid process results of each edge
                foreach (EdgeWrapperBase edge in edges.Where(e => e?.Attributes != null && e.ObjectId.IsValid))
                {
                    // The filtered results are discarded, so this loop creates no labels. Its only
                    // effect is that any exception is logged and rethrown.
                    _ = processTypes
                        .Select(processType => edge.Attributes.ProcessAttributes
                            .FirstOrDefault(pa => pa.ProcessType == processType))
                        .Where(operationResult => operationResult?.ActionResultType == ActionResultType.Invalid)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                GradingFeatureLinesLogger.Instance.LogMessage($"Error in RecreateLabelsFromInvalidAttributes: {ex.Message}", LogLevel.Warning);
                throw;
            }
        }

        /// <summary>
        /// This is the base type for tracked markers. IsSimilar decides duplicates within a layer.
        /// Each subclass compares only its own type, so a circle and a square at the same point
        /// never match.
        /// </summary>
        public abstract class LabelObject
        {
            public ObjectId ObjectId { get; set; }
            public string Layer { get; set; }
            public string Text { get; set; } = string.Empty;

            public abstract bool IsSimilar(LabelObject other);
        }

        private class CircleLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(
                DocumentManager.GlobalEqualPointTolerance,
                false);

            public Point3dWrapper Center { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                return other is CircleLabelObject circle && comparor.Equals(Center, circle.Center);
            }
        }

        private class SquareLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(
                DocumentManager.GlobalEqualPointTolerance,
                false);

            public Point3dWrapper Center { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                return other is SquareLabelObject square && comparor.Equals(Center, square.Center);
            }
        }

        private class CurveLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(
                DocumentManager.GlobalEqualPointTolerance,
                false);

            public Point3dWrapper StartPoint { get; set; }
            public Point3dWrapper EndPoint { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                // Endpoints are compared in order, so the same curve with reversed direction is
                // not treated as similar.
                return other is CurveLabelObject curve
                       && comparor.Equals(StartPoint,
                           curve.StartPoint) && comparor.Equals(EndPoint, curve.EndPoint);
            }
        }

        private class TextLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(
                DocumentManager.GlobalEqualPointTolerance,
                false);

            public Point3dWrapper Position { get; set; }
            /// <summary>
            /// This hides the base Text property. Code that holds the object as LabelObject reads
            /// the base value, which is empty, not this one.
            /// </summary>
            public new string Text { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                // Text is compared without regard to case, and positions are compared within the
                // shared tolerance.
                return other is TextLabelObject text
                       && comparor.Equals(Position, text.Position)
                       && string.Equals(Text, text.Text, StringComparison.OrdinalIgnoreCase);
            }
        }

        private class LeaderLabelObject : LabelObject
        {
            private CustomPoint3dComparer comparor = new CustomPoint3dComparer(
                DocumentManager.GlobalEqualPointTolerance,
                false);

            public Point3dWrapper TargetPoint { get; set; }
            public Point3dWrapper LabelPosition { get; set; }

            public override bool IsSimilar(LabelObject other)
            {
                return other is LeaderLabelObject leader
                       && comparor.Equals(TargetPoint, leader.TargetPoint)
                       && comparor.Equals(LabelPosition, leader.LabelPosition)
                       && string.Equals(Text, leader.Text, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
