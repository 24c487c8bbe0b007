// Stand-in for Autodesk.Aec.PropertyData.DataType (the host's API), written for this project.
namespace Autodesk.Aec.PropertyData
{
    // The kind of value a property set definition's property holds.
    public enum DataType
    {
        Integer = 0,
        Real = 1,
        Text = 2,
        TrueFalse = 3,
    }
}
