/*
 * Contract for a grading check command that is bound to an AutoCAD Document by InitializeValues,
 * reads earlier feature-line data from JSON, extracts its edge attributes and runs asynchronous
 * layer checks.
 */
using Autodesk.AutoCAD.ApplicationServices;
using LORDETEC.Civil3D.Common;
using LORDETEC.Civil3D.Common.Dtos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORDETEC.Civil3D.Contracts;

public interface IBaseGradingCheckCommand
{
    void InitializeValues(Document doc);

    GradingFeatureLineData ReadFromJson();

    Task RunCheckForLayersRequirementsAsync();

    Task RunInitializeLayerNameReviewAsync();

    List<SimplifiedEdgeAttributes> ExtractPreviousAttributes(GradingFeatureLineData previousData);
}
