namespace LORDETEC.Civil3D.Common.Dtos
{
    /// <summary>
    /// Kinds of selected items whose export carries adjacent lot elevations; the names are the
    /// values of BlockLots.ExportItemType.
    /// </summary>
    public enum ExportableBlockLotSelectionType
    {
        zone,
        pond,
        exclusion
    }
}
