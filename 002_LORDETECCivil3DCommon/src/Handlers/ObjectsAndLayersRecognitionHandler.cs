/*
 * Takes the surface and block-lot wrappers out of the project wrapper list and shows the user a
 * message box. The box lists the layer, surface and site each element was recognized on. After
 * that, it sets the block-lot CanExecute flag from the same detection results. If the list holds
 * several wrappers of one kind, the last one is kept; a kind that is missing stays null.
 * HandleLayersRecognition works from the wrappers captured by the constructor, so both a
 * BlockLotElements and a SurfaceElements wrapper must have been found, or the reads of those
 * fields throw.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;

using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.Loggers;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Types;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public class ObjectsAndLayersRecognitionHandler : Contracts.IHandleRecognition
    {
        private BlockLotElements _blockLotElements;
        private SurfaceElements _surfaces;
        private SiteModel _selectedSite;
        public ObjectsAndLayersRecognitionHandler(List<ProjectWrappers> projectWrappers, SiteModel selectedSite)
        {
            _selectedSite = selectedSite;
            // A later wrapper of the same type replaces an earlier one, and other wrapper types
            // are ignored.
            foreach (ProjectWrappers wrapper in projectWrappers)
            {

                if (wrapper is SurfaceElements surfaceElements)
                {
                    _surfaces = surfaceElements;
                }
                else if (wrapper is BlockLotElements blockLotElements)
                {
                    _blockLotElements = blockLotElements;
                }
            }
        }

        /// <summary>
        /// This returns the wrapper captured in the constructor, which is null if none was found.
        /// </summary>
        public BlockLotElements Get_blockLotElements()
        {
            return _blockLotElements;
        }

        public void HandleLayersRecognition(BlockLotElements blockLotElements)
        {
            var message = new StringBuilder();
            message.AppendLine("Recognized Layers:");
            message.AppendLine("\n");

            message.AppendLine("Block Lot Elements:");

            // LotLines is joined with a non-short-circuit '&', unlike the other layers, so both
            // sides are always evaluated; when LotLines is null the fallback uses the default detection type.
            var lotLineLayer = _blockLotElements.LotLines?.Item2.Detection == ObjectDetectionType.Detected & _blockLotElements.LotLines?.Item2.Name != null ? _blockLotElements.LotLines?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.LotLines?.Item2.Detection ?? default(ObjectDetectionType));

            message.AppendLine($"Lot Line Layer: {lotLineLayer}");

            // Each layer line shows the layer name only when detection is Detected and a name
            // exists. Otherwise ConcatNoneDetected builds the text from the detection value, or
            // from the type's default when the element tuple is null.
            var rightOfWayLayer = _blockLotElements.RightOfAways?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.RightOfAways?.Item2.Name != null ? _blockLotElements.RightOfAways?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.RightOfAways?.Item2.Detection ?? default(ObjectDetectionType));
            message.AppendLine($"Right Of Ways Layer: {rightOfWayLayer}");

            var curbLayer = _blockLotElements.Curbs?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.Curbs?.Item2.Name != null ? _blockLotElements.Curbs?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.Curbs?.Item2.Detection ?? default(ObjectDetectionType));
            message.AppendLine($"Curb Layer: {curbLayer}");

            var edgeOfPavementLayer = _blockLotElements.EdgeOfPavements?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.EdgeOfPavements?.Item2.Name != null ? _blockLotElements.EdgeOfPavements?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.EdgeOfPavements?.Item2.Detection ?? default(ObjectDetectionType));
            message.AppendLine($"Edge Of Pavement Layer: {edgeOfPavementLayer}");

            var edgeOfSwaleLayer = _blockLotElements.EdgeOfSwale?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.EdgeOfSwale?.Item2.Name != null ? _blockLotElements.EdgeOfSwale?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.EdgeOfSwale?.Item2.Detection ?? default(ObjectDetectionType));
            // Edge of swale and curbs appear in the message only; neither one affects CanExecute
            // below.
            message.AppendLine($"Edge Of Swale Layer: {edgeOfSwaleLayer} (Optional)");

            var roadCLLayer = _blockLotElements.RoadCL?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.RoadCL?.Item2.Name != null ? _blockLotElements.RoadCL?.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.RoadCL?.Item2.Detection ?? default(ObjectDetectionType));
            message.AppendLine($"Road Center Line Layer: {roadCLLayer}\n");

            message.AppendLine("Surfaces:");

            // Roads is read without null-conditional operators, so _surfaces must be set. The
            // single '&' evaluates both sides.
            var comboSurfaceLayer = _surfaces.Roads.Item2.Detection == ObjectDetectionType.Detected & _surfaces.Roads.Item2.Name != null ? _surfaces.Roads.Item2.Name : ObjectDetectionUtils.ConcatNoneDetected(_surfaces.Roads.Item2.Detection);
            message.AppendLine($"Road Combo Surface Layer: {comboSurfaceLayer}\n");

            message.AppendLine("Sites:");

            // The null check on _selectedSite only guards the name; the fallback reads
            // _selectedSite.Detection, or the default detection type when no site is set.
            var siteName = _selectedSite != null && _selectedSite.Detection == ObjectDetectionType.Detected && _selectedSite.Name != null ? _selectedSite.Name : ObjectDetectionUtils.ConcatNoneDetected(_selectedSite?.Detection ?? default(ObjectDetectionType));
            message.AppendLine($"Site Name: {siteName}\n");

            message.AppendLine("\nPlease double check relevant layers exist and match the expected recognized layer type.");

            // MessageBox.Show is modal, so CanExecute is set only after the user closes the box.
            MessageBox.Show(message.ToString());

            // This is true only when lot lines, right-of-way, edge of pavement, road centre line,
            // the road surface and the site all report Detected. A null element compares as not
            // equal to Detected and makes the whole result false. For example, if everything is
            // detected but RoadCL is null, CanExecute is false. Non-short-circuit '&' evaluates
            // every term.
            _blockLotElements.CanExecute = (_blockLotElements.LotLines?.Item2.Detection == ObjectDetectionType.Detected &
                                           _blockLotElements.RightOfAways?.Item2.Detection == ObjectDetectionType.Detected &
                                           _blockLotElements.EdgeOfPavements?.Item2.Detection == ObjectDetectionType.Detected &
                                           _blockLotElements.RoadCL?.Item2.Detection == ObjectDetectionType.Detected) &
                                           (_surfaces.Roads.Item2.Detection == ObjectDetectionType.Detected) &
                                            _selectedSite?.Detection == ObjectDetectionType.Detected;
        }

    }
}
