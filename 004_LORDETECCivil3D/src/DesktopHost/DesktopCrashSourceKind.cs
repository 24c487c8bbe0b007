/*
 * Flags for crash-report sources; values combine bitwise, for example WerDump|AutoCadCrashLog = 5.
 */
using System;

namespace LORDETEC.Civil3D.DesktopHost;

[Flags]
internal enum DesktopCrashSourceKind
{
    None = 0,
    WerDump = 1,
    CerSession = 2,
    AutoCadCrashLog = 4
}
