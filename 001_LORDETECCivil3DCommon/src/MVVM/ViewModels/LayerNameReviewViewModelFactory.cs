/*
 * Builds layer-name review view models for the 2D and 3D flows from lists of layers, surfaces,
 * corridor feature line layers, existing block reference layers and sites. Each flow has three
 * overloads: one takes only the lists, one also takes a GradingFeaturesLinesWorkBase, and one also
 * takes a BaseGradingCheckCommand. Every method passes its arguments unchanged and by name to the
 * matching constructor. None of them checks its input, so null or empty lists are left for the
 * constructors to deal with.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LORDETEC.Civil3D.Common.Commands.Base;
using LORDETEC.Civil3D.Common.Core;
using LORDETEC.Civil3D.Common.Core.Civil3D.Objects;
using LORDETEC.Civil3D.Common.Enums;
using LORDETEC.Civil3D.Common.Helpers;
using LORDETEC.Civil3D.Common.MVVM.Models;

namespace LORDETEC.Civil3D.Common.MVVM.ViewModels;

public static class LayerNameReviewViewModelFactory
{
    /// <summary>
    /// Plain 2D variant with no work base and no check command attached.
    /// </summary>
    public static LayerNameReview2DViewModel Create2D(
        List<LayerModel> layers,
        List<LayerModel> surfaces,
        List<LayerModel> corridorFeatureLineLayers,
        List<LayerModel> existingBlockReferencesLayers,
        List<SiteModel> sites)
    {
        // Named arguments tie each list to its parameter. Because the four LayerModel lists share
        // a type, positional arguments could be swapped without any compile error if the
        // constructor's parameter order changed.
        return new LayerNameReview2DViewModel(
            layers: layers,
            surfaces: surfaces,
            corridorFeatureLineLayers: corridorFeatureLineLayers,
            existingBlockReferencesLayers: existingBlockReferencesLayers,
            sites: sites);
    }

    /// <summary>
    /// 2D variant that also passes a grading feature lines work base to the view model.
    /// </summary>
    public static LayerNameReview2DViewModel Create2D(
        GradingFeaturesLinesWorkBase workBase,
        List<LayerModel> layers,
        List<LayerModel> surfaces,
        List<LayerModel> corridorFeatureLineLayers,
        List<LayerModel> existingBlockReferencesLayers,
        List<SiteModel> sites)
    {
        // The workBase named argument chooses the constructor overload that accepts a work base.
        return new LayerNameReview2DViewModel(
            workBase: workBase,
            layers: layers,
            surfaces: surfaces,
            corridorFeatureLineLayers: corridorFeatureLineLayers,
            existingBlockReferencesLayers: existingBlockReferencesLayers,
            sites: sites);
    }

    /// <summary>
    /// 2D variant tied to a grading check command rather than a work base.
    /// </summary>
    public static LayerNameReview2DViewModel Create2D(
        BaseGradingCheckCommand checkCommand,
        List<LayerModel> layers,
        List<LayerModel> surfaces,
        List<LayerModel> corridorFeatureLineLayers,
        List<LayerModel> existingBlockReferencesLayers,
        List<SiteModel> sites)
    {
        // The checkCommand named argument chooses the constructor overload that accepts a check
        // command.
        return new LayerNameReview2DViewModel(
            checkCommand: checkCommand,
            layers: layers,
            surfaces: surfaces,
            corridorFeatureLineLayers: corridorFeatureLineLayers,
            existingBlockReferencesLayers: existingBlockReferencesLayers,
            sites: sites);
    }

    /// <summary>
    /// Takes the same five lists as the plain Create2D but returns the 3D view model.
    /// </summary>
    public static LayerNameReview3DViewModel Create3D(
        List<LayerModel> layers,
        List<LayerModel> surfaces,
        List<LayerModel> corridorFeatureLineLayers,
        List<LayerModel> existingBlockReferencesLayers,
        List<SiteModel> sites)
    {
        return new LayerNameReview3DViewModel(
            layers: layers,
            surfaces: surfaces,
            corridorFeatureLineLayers: corridorFeatureLineLayers,
            existingBlockReferencesLayers: existingBlockReferencesLayers,
            sites: sites);
    }

    /// <summary>
    /// 3D counterpart of the work-base overload.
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
            workBase: workBase,
            layers: layers,
            surfaces: surfaces,
            corridorFeatureLineLayers: corridorFeatureLineLayers,
            existingBlockReferencesLayers: existingBlockReferencesLayers,
            sites: sites);
    }

    /// <summary>
    /// 3D counterpart of the check-command overload.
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
            checkCommand: checkCommand,
            layers: layers,
            surfaces: surfaces,
            corridorFeatureLineLayers: corridorFeatureLineLayers,
            existingBlockReferencesLayers: existingBlockReferencesLayers,
            sites: sites);
    }
}
