/*
 * Builds the 2D and 3D layer name review view-models by passing the same five lists straight to
 * their constructors. Each kind has three overloads: one with only the lists, one that also takes
 * a GradingFeaturesLinesWorkBase, and one that also takes a BaseGradingCheckCommand, with that
 * extra argument placed first. The factory itself neither copies, filters nor checks the lists, so
 * whatever the caller passes, including null or empty lists, reaches the view-model as given.
 */
using System.Collections.Generic;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.MVVM.Models;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels
{
    /// <summary>
    /// Constructs the 2D and 3D layer name review view-models.
    /// </summary>
    public static class LayerNameReviewViewModelFactory
    {
        /// <summary>
        /// Overload with no work base or check command; the lists reach the 2D constructor in the
        /// order they arrive: layers, surfaces, corridor feature lines, existing block references,
        /// sites.
        /// </summary>
        public static LayerNameReview2DViewModel Create2D(
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview2DViewModel(
                layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// Puts the work base ahead of the lists so the 2D constructor overload taking a
        /// GradingFeaturesLinesWorkBase is chosen.
        /// </summary>
        public static LayerNameReview2DViewModel Create2D(
            GradingFeaturesLinesWorkBase workBase,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview2DViewModel(
                workBase, layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// Same shape as the work-base overload, but the compile-time type BaseGradingCheckCommand
        /// selects the 2D constructor built around a check command.
        /// </summary>
        public static LayerNameReview2DViewModel Create2D(
            BaseGradingCheckCommand checkCommand,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview2DViewModel(
                checkCommand, layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// 3D counterpart of the list-only overload, with the same argument order.
        /// </summary>
        public static LayerNameReview3DViewModel Create3D(
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview3DViewModel(
                layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// Selects the 3D constructor that takes a GradingFeaturesLinesWorkBase ahead of the lists.
        /// </summary>
        public static LayerNameReview3DViewModel Create3D(
            GradingFeaturesLinesWorkBase workBase,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview3DViewModel(
                workBase, layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }

        /// <summary>
        /// Selects the 3D constructor that takes a BaseGradingCheckCommand ahead of the lists.
        /// </summary>
        public static LayerNameReview3DViewModel Create3D(
            BaseGradingCheckCommand checkCommand,
            List<LayerModel> layers,
            List<LayerModel> surfaces,
            List<LayerModel> corridorFeatureLineLayers,
            List<LayerModel> existingBlockReferencesLayers,
            List<SiteModel> sites)
        {
            return new LayerNameReview3DViewModel(
                checkCommand, layers, surfaces, corridorFeatureLineLayers, existingBlockReferencesLayers, sites);
        }
    }
}
