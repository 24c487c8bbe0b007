namespace LORDETEC.Civil3D.DesktopHost {
    // The companion's start: it is written in full by the work on the companion (see README).
    internal static class DesktopHostProgram {
        [System.STAThread]
        internal static int Main(string[] args) {
            return 0;
        }
    }
}
