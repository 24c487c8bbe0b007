// Part of the host stand-in, written for this project: one session, from loading the plug-in to the end of input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Civil3DApi.Hosting;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Civil3DHost
{
    internal sealed class Session
    {
        // How long the host waits, after a command, for work the command left to come back to its thread.
        private const int SettleMilliseconds = 100;

        private readonly Dictionary<string, KeyValuePair<MethodInfo, CommandMethodAttribute>> _commands =
            new Dictionary<string, KeyValuePair<MethodInfo, CommandMethodAttribute>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<KeyValuePair<Type, Document>, object> _instances = new Dictionary<KeyValuePair<Type, Document>, object>();
        private readonly HostSynchronizationContext _context = new HostSynchronizationContext();

        // Returns 1 when the drawing can't be opened, else 0 once the input has run out.
        public static int Run(Assembly plugin, string drawingPath, TextReader input)
        {
            var previousContext = SynchronizationContext.Current;
            var session = new Session();
            SynchronizationContext.SetSynchronizationContext(session._context);
            try
            {
                return session.RunSession(plugin, drawingPath, input);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previousContext);
            }
        }

        private int RunSession(Assembly plugin, string drawingPath, TextReader input)
        {
            HostInput.Attach(input);
            if (ComponentManager.Ribbon == null) ComponentManager.CreateRibbon();

            IExtensionApplication application = null;
            var start = plugin.GetCustomAttributes(typeof(ExtensionApplicationAttribute), false).Cast<ExtensionApplicationAttribute>().FirstOrDefault();
            if (start != null)
            {
                Guard(() => application = (IExtensionApplication)Activator.CreateInstance(start.Type, true));
                if (application != null) Guard(application.Initialize);
            }
            RegisterCommands(plugin);
            HostInput.WriteLine("Loaded " + plugin.GetName().Name + ": " + _commands.Count + " commands.");

            Document document = null;
            Guard(() => document = CoreApplication.DocumentManager.Open(drawingPath));
            if (document == null)
            {
                // The plug-in is unloaded all the same.
                if (application != null) Guard(application.Terminate);
                return 1;
            }
            HostInput.WriteLine("Opened " + document.Name);
            Idle();

            while (true)
            {
                HostInput.ReleaseSent();
                var line = ReadCommandLine();
                if (line == null) break;
                line = line.Trim();
                if (line.Length == 0 || line == HostInput.CancelAnswer) continue;
                HostInput.WriteLine("Command: " + line);
                RunCommandLine(line);
                Idle();
                if (CoreApplication.QuitRequested) break;
            }

            // Quitting closes the drawings, then unloads the plug-in.
            foreach (Document open in CoreApplication.DocumentManager) Guard(() => CoreApplication.DocumentManager.Close(open));
            if (application != null) Guard(application.Terminate);
            HostInput.Write("\n");
            return 0;
        }

        private void RegisterCommands(Assembly plugin)
        {
            Type[] types;
            try { types = plugin.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            // Without [assembly: CommandClass], as here, the host looks for command methods in the exported (public) types only.
            foreach (var type in types.Where(t => t.IsVisible))
            {
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
                catch (System.Exception) { continue; }
                foreach (var method in methods)
                {
                    // A method whose signature names a type that can't load here (WPF) is no command.
                    object[] attributes;
                    try { attributes = method.GetCustomAttributes(typeof(CommandMethodAttribute), false); }
                    catch (System.Exception) { continue; }
                    foreach (CommandMethodAttribute attribute in attributes)
                    {
                        var name = attribute.GlobalName.Trim();
                        if (_commands.ContainsKey(name))
                            HostInput.WriteLine("Command " + name + " is already defined; " + type.FullName + "." + method.Name + " is not registered.");
                        else
                            _commands[name] = new KeyValuePair<MethodInfo, CommandMethodAttribute>(method, attribute);
                    }
                }
            }
        }

        private void RunCommandLine(string line)
        {
            // "_" asks for the global name and "." for the built-in command; both name the same command here.
            var name = line.TrimStart('_', '.', '\'');
            string argument = null;
            int space = name.IndexOf(' ');
            if (space > 0)
            {
                argument = name.Substring(space + 1).Trim();
                name = name.Substring(0, space);
            }

            // SAVEAS is the only built-in command this host knows. Unlike AutoCAD, it shows no
            // file dialog and offers no choice of format. The path comes from the rest of the
            // command line or from the next input line, and the drawing is always saved with
            // DwgVersion.Current.
            if (string.Equals(name, "SAVEAS", StringComparison.OrdinalIgnoreCase))
            {
                RunCommand("SAVEAS", CommandFlags.Modal, document =>
                {
                    var path = argument ?? HostInput.Answer("Save drawing as:");
                    if (string.IsNullOrEmpty(path) || path == HostInput.CancelAnswer) return false;
                    document.Database.SaveAs(path, DwgVersion.Current);
                    HostInput.WriteLine("Saved " + Path.GetFullPath(path));
                    return true;
                });
                return;
            }

            if (!_commands.TryGetValue(name, out var command))
            {
                // Any other name that no plug-in method registered is unknown here, and that
                // includes AutoCAD's own commands.
                HostInput.WriteLine("Unknown command \"" + name.ToUpperInvariant() + "\".");
                return;
            }
            if (argument != null) HostInput.ReadNext(argument);

            var method = command.Key;
            RunCommand(command.Value.GlobalName.Trim(), command.Value.Flags, document =>
            {
                object target = method.IsStatic ? null : InstanceFor(method.DeclaringType, document);
                // As in the host, a command ends at its first await; the rest runs on this thread when idle.
                method.Invoke(target, null);
                return true;
            });
        }

        // Runs a command in the active document with the events the host raises around it.
        private void RunCommand(string name, CommandFlags flags, Func<Document, bool> body)
        {
            var documents = CoreApplication.DocumentManager;
            var document = documents.MdiActiveDocument;
            bool session = (flags & CommandFlags.Session) != 0;
            DocumentLock autoLock = null;
            bool completed = false;
            System.Exception failure = null;

            if (document != null)
            {
                document.CommandInProgress = name;
                document.PromptCancelled = false;
                Guard(() => document.RaiseCommandWillStart(name));
                if (!session) autoLock = document.LockDocument();
            }
            documents.IsApplicationContext = session;
            try
            {
                completed = body(document);
            }
            catch (TargetInvocationException ex)
            {
                failure = ex.InnerException ?? ex;
            }
            catch (System.Exception ex)
            {
                failure = ex;
            }
            finally
            {
                documents.IsApplicationContext = true;
                autoLock?.Dispose();
            }

            if (failure != null) PrintException(failure);
            if (document == null) return;
            document.CommandInProgress = string.Empty;
            if (failure != null)
                Guard(() => document.RaiseCommandFailed(name));
            else if (!completed || document.PromptCancelled)
                Guard(() => document.RaiseCommandCancelled(name));
            else
                Guard(() => document.RaiseCommandEnded(name));
        }

        private object InstanceFor(Type type, Document document)
        {
            var key = new KeyValuePair<Type, Document>(type, document);
            if (!_instances.TryGetValue(key, out var instance))
            {
                instance = Activator.CreateInstance(type, true);
                _instances[key] = instance;
            }
            return instance;
        }

        // While it waits at the command line the host is idle: Idle is raised again until a line comes.
        private string ReadCommandLine()
        {
            if (HostInput.HasQueued) return HostInput.ReadLine();
            var read = Task.Run(() => HostInput.ReadLine());
            while (!read.Wait(SettleMilliseconds)) Idle();
            return read.Result;
        }

        private void Idle()
        {
            _context.RunUntilQuiet(SettleMilliseconds);
            Guard(CoreApplication.RaiseIdle);
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (TargetInvocationException ex)
            {
                PrintException(ex.InnerException ?? ex);
            }
            catch (System.Exception ex)
            {
                PrintException(ex);
            }
        }

        private static void PrintException(System.Exception ex)
        {
            HostInput.WriteLine(ex.GetType().FullName + ": " + ex.Message);
        }
    }
}
