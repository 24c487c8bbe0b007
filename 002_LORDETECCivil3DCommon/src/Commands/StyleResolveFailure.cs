/*
 * Names the style kind that could not be resolved and the name it was sought under, for
 * StyleResolver to return in an incomplete StyleSet.
 */
namespace LORDETEC.Civil3D.Common.Commands
{
    public struct StyleResolveFailure
    {
        public StyleKind MissingKind { get; }
        public string StyleName { get; }

        public StyleResolveFailure(StyleKind missingKind, string styleName)
        {
            MissingKind = missingKind;
            StyleName = styleName;
        }
    }
}
