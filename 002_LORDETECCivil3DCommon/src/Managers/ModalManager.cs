/*
 * Keeps a fixed catalog of modal descriptors, each pairing a display name with a route path and a
 * dimensions value, and shows a modal by building a web view for a view model and route.
 * InitializeModal overwrites the shared WebviewViewModal on every call, so only the most recent
 * web view stays reachable through it. The palette title comes from a title remembered for the
 * active drawing, falling back to the global form title. All builds a new list over the same Modal
 * instances on every read.
 */
using LORDETEC.Civil3D.Common.Frontend;
using LORDETEC.Civil3D.Common.MVVM.Views;
using System.Collections.Generic;
using System;
using Commands.Production;

namespace LORDETEC.Civil3D.Common.Managers;

public class ModalManager
{
    // ViewManagers & ViewModels

    public static Web2ViewControl WebviewViewModal;

    // Modals

    public static readonly Modal Intro = new()
    {
        Name = "Introduction",
        Path = "intro",
        Dimensions = new(1280, 840, 900, 600),
    };

    public static readonly Modal Settings = new()
    {
        Name = "Settings",
        Path = "settings",
        Dimensions = new(1280, 840, 900, 600),
    };

    public static readonly Modal LayerReview = new()
    {
        Name = "Layer Review",
        Path = "layer-review",
        Dimensions = new(531, 840, 400, 600),
    };

    public static readonly Modal LotBlockGrading = new()
    {
        Name = "Lot Block Grading",
        Path = "lot-block",
        Dimensions = new(1280, 840, 900, 600),
    };

    /// <summary>
    /// Dimensions are looked up by the same string as Path, so changing one route means changing
    /// both.
    /// </summary>
    public static readonly Modal BugReport = new()
    {
        Name = "Bug Report",
        Path = "bug-report",
        Dimensions = HostedRouteDimensions.ForRoute("bug-report"),
    };

    public static readonly Modal TestReport = new()
    {
        Name = "Test Report",
        Path = "test-report",
        Dimensions = new(531, 840, 400, 600),
    };

    public static readonly Modal Login = new()
    {
        Name = "Login",
        Path = "login",
        Dimensions = HostedRouteDimensions.ForRoute("login"),
    };

    public static readonly Modal Account = new()
    {
        Name = "Account",
        Path = "account",
        Dimensions = HostedRouteDimensions.ForRoute("account"),
    };

    public static readonly Modal ValidateFeatureLine = new()
    {
        Name = "Validate Feature Line Tool",
        Path = "validate-feat-line-tool",
        Dimensions = new(531, 840, 400, 600),
    };

    public static readonly Modal ProgressBar = new()
    {
        Name = "Progress Bar",
        Path = "progress",
        Dimensions = new(840, 531, 600, 400),
    };

    /// <summary>
    /// Unlike the other entries this field is not readonly, so it can be replaced at runtime, and
    /// All picks up whatever instance it holds at the moment it is read.
    /// </summary>
    public static Modal GradingPreparationReview = new()
    {
        Name = "Grading Preparation Review",
        Path = "grading-prep-review",
        Dimensions = new(531, 840, 400, 600),
    };

    public static readonly Modal HoldUp2D = new()
    {
        Name = "2D Hold Up",
        Path = "2d-hold-up",
        Dimensions = new(700, 600, 700, 600),
    };

    public static readonly Modal HoldUp2D3D = new()
    {
        Name = "2D/3D Hold Up",
        Path = "2d-3d-hold-up",
        Dimensions = new(700, 800, 700, 800),
    };

    public static readonly Modal Pre2DHoldUp = new()
    {
        Name = "Pre-2D Hold Up",
        Path = "pre-2d-hold-up",
        Dimensions = new(700, 600, 700, 600),
    };

    public static readonly Modal Wizard = new()
    {
        Name = "Wizard",
        Path = "wizard",
        Dimensions = new(1280, 840, 900, 600),
    };

    public static void InitializeModal(ViewModelBase modalView, string path)
    {
        // Both checks run before WebviewViewModal is touched, so invalid input leaves the previous
        // web view in place.
        if (modalView == null) throw new ArgumentNullException(nameof(modalView));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Path cannot be null or empty.", nameof(path));

        WebviewViewModal = new Web2ViewControl(modalView, path);
        var activeDocumentName = WindowFocusHelper.GetC3DFileName();
        var title = GradingStateManager.FormTitle;
        // A remembered title wins only when the file name and the stored title are both non-blank.
        // For example, an unnamed drawing or an entry holding whitespace falls back to FormTitle.
        if (!string.IsNullOrWhiteSpace(activeDocumentName) &&
            GradingStateManager.FormTitlesByFile.TryGetValue(activeDocumentName, out var rememberedTitle) &&
            !string.IsNullOrWhiteSpace(rememberedTitle))
        {
            title = rememberedTitle;
        }

        // Displays the freshly built web view in the progress palette under the chosen title.
        PaletteSetServices.ShowProgressPalette(
            title,
            WebviewViewModal,
            false,
            100,
            true,
            true);
    }

    /// <summary>
    /// The list is rebuilt on each access, so adding to or removing from it does not affect later
    /// reads. Its order puts ProgressBar after GradingPreparationReview, unlike the field
    /// declarations.
    /// </summary>
    public static List<Modal> All => new()
    {
        Intro,
        Settings,
        LayerReview,
        LotBlockGrading,
        BugReport,
        TestReport,
        Login,
        Account,
        ValidateFeatureLine,
        GradingPreparationReview,
        ProgressBar,
        HoldUp2D,
        HoldUp2D3D,
        Pre2DHoldUp,
        Wizard,
    };
}
