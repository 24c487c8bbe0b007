// Stand-in for Autodesk.Civil.DatabaseServices.ProfilePVICollection (the host's API), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    // A profile's PVIs in station order, one a station (not limited to the alignment's stations).
    public sealed class ProfilePVICollection : IEnumerable<ProfilePVI>
    {
        private readonly Profile _profile;

        internal ProfilePVICollection(Profile profile) { _profile = profile; }

        public int Count => _profile.PviList.Count;

        public ProfilePVI AddPVI(double station, double elevation) => Add(new ProfilePVI(station, elevation, 0));

        public ProfilePVI AddPVISymParabola(double station, double elevation, double curveLength)
        {
            if (!(curveLength > 0)) throw new ArgumentException("A parabola needs a positive length.", nameof(curveLength));
            return Add(new ProfilePVI(station, elevation, curveLength));
        }

        private ProfilePVI Add(ProfilePVI pvi)
        {
            if (_profile.PviList.Any(p => Math.Abs(p.Station - pvi.Station) < 1e-8))
                throw new ArgumentException("The profile already has a PVI at station " + pvi.Station + ".");
            _profile.Changing();
            _profile.PviList.Add(pvi);
            _profile.PviList.Sort((a, b) => a.Station.CompareTo(b.Station));
            return pvi;
        }

        public IEnumerator<ProfilePVI> GetEnumerator() => _profile.PviList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
