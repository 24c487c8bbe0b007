// Stand-in for Autodesk.Civil.DatabaseServices.Styles.DisplayStyle (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    // How one component of a style shows; a view onto the style that owns it (changing it changes the style).
    public sealed class DisplayStyle
    {
        private readonly StyleBase _owner;
        private readonly string _key;

        internal DisplayStyle(StyleBase owner, string key)
        {
            _owner = owner;
            _key = key;
        }

        public bool Visible
        {
            get => _owner.GetComponent(_key).Visible;
            set => _owner.SetComponent(_key, value, Layer);
        }

        public string Layer
        {
            get => _owner.GetComponent(_key).Layer;
            set => _owner.SetComponent(_key, Visible, value ?? "0");
        }
    }
}
