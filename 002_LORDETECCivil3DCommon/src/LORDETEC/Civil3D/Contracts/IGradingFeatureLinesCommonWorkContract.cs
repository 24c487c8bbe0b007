/*
 * Contract for the shared grading feature-line workflow: reading earlier data from JSON, checking
 * and reviewing layers, running feature-line operations, null-checking block and lot geometry, and
 * processing that geometry against a selected site model.
 */
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Converters;
using LORDETEC.Civil3D.Common.Dtos;
using LORDETEC.Civil3D.Common.MVVM.Models;
using LORDETEC.Civil3D.Common.Wrappers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Contracts;

public interface IGradingFeatureLinesCommonWorkContract
{
    GradingFeatureLineData ReadFromJson();

    List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData);

    Task RunCheckForLayersRequirementsAsync();

    Task RunInitializeLayerNameReviewAsync();

    void CollectSelectedLayersFromViewModal();

    void CheckForLayersRequirements();

    void RunGradingFeatureLinesOperations();
    
    Task RunGradingFeatureLinesReviewAsync();

    List<GeometryWrapperBase> CheckForNulls(BlockLotElements blockLotElements);

    void LogNullCheck(BlockLotElements blockLotElements);

    /// <summary>
    /// The elements are passed by ref, so an implementation may replace the caller's instance
    /// rather than only change it.
    /// </summary>
    void ProcessBlockLotElements(ref BlockLotElements blockLotElements, GeometryObjectsProcessor geometryProcessor, SiteModel selectedSiteModel);

    SiteModel InitializeSiteModel(SiteModel selectedSite);
}
