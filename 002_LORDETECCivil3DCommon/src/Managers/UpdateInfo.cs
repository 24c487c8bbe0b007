namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// One release as the update manifest (latest.json of a channel) describes it. The commits name
    /// the sources the release was built from; the front end, back end and sync commits may be
    /// missing, and readers fall back to SourceCommit.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public bool RequireSignature { get; set; }
        public string AuthenticodeSignerThumbprint { get; set; }
        public string ReleaseNotes { get; set; }
        public string SourceCommit { get; set; }
        public string FrontendCommit { get; set; }
        public string BackendCommit { get; set; }
        public string PowerSyncCommit { get; set; }
    }
}
