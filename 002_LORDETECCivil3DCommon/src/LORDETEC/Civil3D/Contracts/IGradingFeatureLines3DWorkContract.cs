namespace LORDETEC.Civil3D.Contracts;

/// <summary>
/// The 3D line work (create and extend 3D feature lines); it runs the common grading steps.
/// </summary>
public interface IGradingFeatureLines3DWorkContract : IGradingFeatureLinesCommonWorkContract
{
}
