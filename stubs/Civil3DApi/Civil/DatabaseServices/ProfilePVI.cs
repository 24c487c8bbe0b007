// Stand-in for Autodesk.Civil.DatabaseServices.ProfilePVI (the host's API), written for this project.
namespace Autodesk.Civil.DatabaseServices
{
    public sealed class ProfilePVI
    {
        internal ProfilePVI(double station, double elevation, double curveLength)
        {
            Station = station;
            Elevation = elevation;
            CurveLength = curveLength;
        }

        public double Station { get; }
        public double Elevation { get; }

        // The length of the symmetric parabola centred here (0: the tangents meet at the PVI).
        internal double CurveLength { get; }
    }
}
