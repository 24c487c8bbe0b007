namespace LORDETEC.Civil3D.Common.Managers
{
    /// <summary>
    /// The release manifest of one channel ({baseUrl}/{channel}/latest.json), as the update flow reads it.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public bool RequireSignature { get; set; }
        public string AuthenticodeSignerThumbprint { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
