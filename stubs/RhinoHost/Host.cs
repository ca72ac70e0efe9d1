// Stand-in for the Rhino 7 host program: loads a plug-in assembly, creates its PlugIn and one instance of
// each Command as Rhino does, opens a model as the active document, runs the named commands in order on
// the Eto (Gtk) UI thread and keeps running while a window is open.
// Usage: RhinoHost.exe <plug-in assembly> <model.json> [command ...]
using System;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class Host
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: RhinoHost.exe <plug-in assembly> <model.json> [command ...]");
                return 2;
            }
            var app = new Application(Eto.Platforms.Gtk);
            LoadPlugIn(args[0]);
            RhinoDoc.OpenFile(args[1]);
            Console.WriteLine("Opened " + RhinoDoc.ActiveDoc.Path);
            app.AsyncInvoke(() =>
            {
                foreach (var command in args.Skip(2))
                {
                    RhinoApp.RunScript(command, true);
                }
                var timer = new UITimer { Interval = 0.5 };
                timer.Elapsed += (sender, e) =>
                {
                    if (!app.Windows.Any(w => w.Visible)) app.Quit();
                };
                timer.Start();
            });
            app.Run();
            return 0;
        }

        /// <summary>Creates the plug-in's PlugIn subclass and one instance of each of its commands.</summary>
        public static void LoadPlugIn(string assemblyPath)
        {
            var types = Assembly.LoadFrom(assemblyPath).GetTypes().Where(t => !t.IsAbstract).ToList();
            foreach (var type in types.Where(t => typeof(PlugIn).IsAssignableFrom(t)).Concat(types.Where(t => typeof(Rhino.Commands.Command).IsAssignableFrom(t))))
            {
                Activator.CreateInstance(type);
            }
        }
    }
}
