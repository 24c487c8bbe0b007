/*
 * Collects the detected block/lot layers, road surface and chosen site, reports which were
 * recognized in a message box, and decides whether processing may run. The constructor picks the
 * surface and block/lot wrappers out of a mixed wrapper list. HandleLayersRecognition then reads
 * those fields, shows the summary, and writes the result to CanExecute on the stored block/lot
 * elements.
 */
using LORDETEC.Civil3D.Common.Contracts;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Types;
using System.Collections.Generic;
using System.Text;

namespace LORDETEC.Civil3D.Common.Handlers
{
    public class ObjectsAndLayersRecognitionHandler : IHandleRecognition
    {
        private BlockLotElements _blockLotElements;
        private SurfaceElements _surfaces;
        private SiteModel _selectedSite;

        public ObjectsAndLayersRecognitionHandler(List<ProjectWrappers> projectWrappers, SiteModel selectedSite)
        {
            _selectedSite = selectedSite;

            // Each wrapper is matched by runtime type; when the list holds several of one kind the
            // last one wins, and wrappers of other kinds are ignored.
            foreach (var projectWrapper in projectWrappers)
            {
                if (projectWrapper is SurfaceElements surfaceElement)
                {
                    _surfaces = surfaceElement;
                }
                else if (projectWrapper is BlockLotElements blockLotElement)
                {
                    _blockLotElements = blockLotElement;
                }
            }
        }

        /// <summary>
        /// Returns the instance captured by the constructor, which is null if no BlockLotElements
        /// wrapper was supplied.
        /// </summary>
        public BlockLotElements Get_blockLotElements()
        {
            return _blockLotElements;
        }

        /// <summary>
        /// The report and the CanExecute decision both use the block/lot elements stored by the
        /// constructor, not the argument.
        /// </summary>
        public void HandleLayersRecognition(BlockLotElements blockLotElements)
        {
            var layersListed = new StringBuilder();
            layersListed.AppendLine("Recognized Layers:");
            layersListed.AppendLine("\n");

            layersListed.AppendLine("Block Lot Elements:");

            // A layer name is shown only when its detection state is Detected and a name exists;
            // otherwise ConcatNoneDetected formats the detection state, using the enum default
            // when the lot-line tuple is absent. The same pattern repeats for each layer below.
            string lotLinesLayer = _blockLotElements.LotLines?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.LotLines?.Item2.Name != null
                ? _blockLotElements.LotLines?.Item2.Name
                : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.LotLines?.Item2.Detection ?? default(ObjectDetectionType));

            layersListed.AppendLine("Lot Line Layer: " + lotLinesLayer);

            string rightOfAwaysLayer = _blockLotElements.RightOfAways?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.RightOfAways?.Item2.Name != null
                ? _blockLotElements.RightOfAways?.Item2.Name
                : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.RightOfAways?.Item2.Detection ?? default(ObjectDetectionType));

            layersListed.AppendLine("Right Of Ways Layer: " + rightOfAwaysLayer);

            string curbsLayer = _blockLotElements.Curbs?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.Curbs?.Item2.Name != null
                ? _blockLotElements.Curbs?.Item2.Name
                : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.Curbs?.Item2.Detection ?? default(ObjectDetectionType));

            layersListed.AppendLine("Curb Layer: " + curbsLayer);

            string edgeOfPavementsLayer = _blockLotElements.EdgeOfPavements?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.EdgeOfPavements?.Item2.Name != null
                ? _blockLotElements.EdgeOfPavements?.Item2.Name
                : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.EdgeOfPavements?.Item2.Detection ?? default(ObjectDetectionType));

            layersListed.AppendLine("Edge Of Pavement Layer: " + edgeOfPavementsLayer);

            string edgeOfSwalesLayer = _blockLotElements.EdgeOfSwale?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.EdgeOfSwale?.Item2.Name != null
                ? _blockLotElements.EdgeOfSwale?.Item2.Name
                : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.EdgeOfSwale?.Item2.Detection ?? default(ObjectDetectionType));

            // Edge of swale is labelled optional and, like curbs, is left out of the CanExecute
            // check below.
            layersListed.AppendLine("Edge Of Swale Layer: " + edgeOfSwalesLayer + " (Optional)");

            string roadCenterLinesLayer = _blockLotElements.RoadCL?.Item2.Detection == ObjectDetectionType.Detected && _blockLotElements.RoadCL?.Item2.Name != null
                ? _blockLotElements.RoadCL?.Item2.Name
                : ObjectDetectionUtils.ConcatNoneDetected(_blockLotElements.RoadCL?.Item2.Detection ?? default(ObjectDetectionType));

            layersListed.AppendLine("Road Center Line Layer: " + roadCenterLinesLayer + "\n");

            // surfaces
            layersListed.AppendLine("Surfaces:");

            // Unlike the block/lot entries, the road surface tuple is read without
            // null-conditional access, so this assumes a SurfaceElements wrapper was supplied.
            var roadSurfaceName = _surfaces.Roads.Item2.Detection == ObjectDetectionType.Detected && _surfaces.Roads.Item2.Name != null
                ? _surfaces.Roads.Item2.Name
                : ObjectDetectionUtils.ConcatNoneDetected(_surfaces.Roads.Item2.Detection);

            layersListed.AppendLine("Road Combo Surface Layer: " + roadSurfaceName + "\n");

            // sites
            layersListed.AppendLine("Sites:");

            // The null check here only guards the name branch; the fallback reads
            // _selectedSite.Detection, or None when no site is set.
            var siteSurfaceName = _selectedSite != null && _selectedSite.Detection == ObjectDetectionType.Detected && _selectedSite.Name != null
                ? _selectedSite.Name
                : ObjectDetectionUtils.ConcatNoneDetected(_selectedSite?.Detection ?? default(ObjectDetectionType));

            layersListed.AppendLine("Site Name: " + siteSurfaceName + "\n");

            layersListed.AppendLine("\nPlease double check relevant layers exist and match the expected recognized layer type.");

            // The dialog is modal, so CanExecute is updated only after the user closes it.
            System.Windows.MessageBox.Show(layersListed.ToString());

            // A missing tuple lifts its comparison to false, so any absent required layer blocks
            // execution. The required layers are lot lines, right-of-ways, edge of pavement and
            // road center line.
            var allLinesSelected = _blockLotElements.LotLines?.Item2.Detection == ObjectDetectionType.Detected &&
                                    _blockLotElements.RightOfAways?.Item2.Detection == ObjectDetectionType.Detected &&
                                    _blockLotElements.EdgeOfPavements?.Item2.Detection == ObjectDetectionType.Detected &&
                                    _blockLotElements.RoadCL?.Item2.Detection == ObjectDetectionType.Detected;

            bool isSurfaceDetected = _surfaces.Roads.Item2.Detection == LORDETEC.Civil3D.Common.Types.ObjectDetectionType.Detected;
            bool isSiteDetected = _selectedSite?.Detection == LORDETEC.Civil3D.Common.Types.ObjectDetectionType.Detected;
            // Execution is allowed only when all four required layers, the road surface and the
            // selected site are detected; for example, everything detected but no site selected
            // leaves CanExecute false.
            _blockLotElements.CanExecute = allLinesSelected && isSurfaceDetected && isSiteDetected;
        }
    }
}
