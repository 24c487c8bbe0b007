// Stand-in for the Civil 3D host program, written for this project: it loads the plug-in and runs its commands
// from standard input (see stubs/README.md, "The host's input").
using System;
using System.IO;
using System.Reflection;

namespace Civil3DHost
{
    internal static class Program
    {
        private const string PluginAssemblyName = "LORDETEC.Civil3D.Common";

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Civil3DHost DRAWING.json   (commands and their answers on standard input)");
                return 2;
            }

            var pluginPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginAssemblyName + ".dll");
            var plugin = Assembly.LoadFrom(pluginPath);
            return Session.Run(plugin, args[0], Console.In);
        }
    }
}
