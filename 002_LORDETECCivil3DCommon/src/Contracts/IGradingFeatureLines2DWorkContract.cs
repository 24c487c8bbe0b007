using LORDETEC.Civil3D.Contracts;

namespace LORDETEC.Civil3D.Common.Contracts
{
    /// <summary>
    /// The 2D line work (validate and repair lot geometry); it runs the common grading steps.
    /// </summary>
    public interface IGradingFeatureLines2DWorkContract : IGradingFeatureLinesCommonWorkContract
    {
    }
}
