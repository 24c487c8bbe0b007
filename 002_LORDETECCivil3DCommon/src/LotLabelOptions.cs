using System;

/// <summary>
/// Flags for which optional lines to include in "(continued)" lot labels.
/// Pass None for base-only labels.
/// </summary>
[Flags]
public enum LotLabelOptions
{
    /// <summary>
    /// Bit 0 is unused; ShowType starts at 1 &lt;&lt; 1.
    /// </summary>
    None               = 0,
    ShowType           = 1 << 1,  // Type:
    ShowFinishedFloor  = 1 << 2,  // Finished Floor:
    ShowLotId          = 1 << 3,  // LotId:
    ShowPad            = 1 << 4,  // Pad:
    ShowWallPlaced    = 1 << 5,    // WallPlaced:
    /// <summary>
    /// (1 &lt;&lt; 6) - 2 sets bits 1 through 5 only, so it equals the five Show flags combined
    /// (62).
    /// </summary>
    All                = (1 << 6) - 2
}
