/*
 * Two lowercase string constants naming the create and update submit modes.
 */
namespace LORDETEC.Civil3D.Common.MVVM.Models
{
    public static class SubmitModes
    {
        public const string Create = "create";
        public const string Update = "update";
    }
}
