// Stand-in for the Civil 3D host program, written for this project: it loads the plug-in and runs its commands
// from standard input (see stubs/README.md).
using System;

namespace Civil3DHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("Civil3DHost: no host yet");
            return 0;
        }
    }
}
