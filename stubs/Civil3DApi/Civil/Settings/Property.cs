// Stand-in for Autodesk.Civil.Settings.Property<T> (the host's API), written for this project.
namespace Autodesk.Civil.Settings
{
    // One setting's value.
    public sealed class Property<T>
    {
        internal Property(T value) { Value = value; }

        public T Value { get; set; }
    }
}
