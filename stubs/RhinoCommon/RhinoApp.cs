// Stand-in for RhinoCommon's RhinoApp and RhinoMath. RunScript runs the loaded commands by name,
// and the host's own Box and Save commands; the console stands in for Rhino's command line.
using System;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9, Miles = 10 }

    public static class RhinoMath
    {
        /// <summary>The factor that turns a length in one unit system into the other.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);

        private static double Metres(UnitSystem units)
        {
            switch (units)
            {
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Kilometers: return 1e3;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Miles: return 1609.344;
                default: return 1.0;
            }
        }
    }

    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs the delegate on the Eto UI thread, at once when there is no application.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            var app = Eto.Forms.Application.Instance;
            if (app == null) method.DynamicInvoke(args);
            else app.Invoke(() => method.DynamicInvoke(args));
        }

        public static bool RunScript(string script, bool echo)
        {
            var name = script.Trim().TrimStart('_', '-');
            if (echo) Console.WriteLine("Command: " + name);
            var doc = RhinoDoc.ActiveDoc;
            if (name.Equals("Box", StringComparison.OrdinalIgnoreCase)) return Box(doc);
            if (name.Equals("Save", StringComparison.OrdinalIgnoreCase)) return doc.WriteFile(doc.Path, new FileWriteOptions());
            var command = Command.Registered.LastOrDefault(c => c.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                Console.WriteLine("Unknown command: " + name);
                return false;
            }
            return command.Run(doc, RunMode.Interactive) == Result.Success;
        }

        /// <summary>Asks for two opposite corners and adds a box mesh spanning them; an empty answer cancels.</summary>
        private static bool Box(RhinoDoc doc)
        {
            Console.WriteLine("Box corners (x,y,z x,y,z), empty to cancel:");
            var parts = (Console.ReadLine() ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return false;
            var c = parts.SelectMany(p => p.Split(',')).ToArray();
            if (c.Length != 6 || !c.All(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) return false;
            var v = c.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            var box = new Mesh();
            for (int i = 0; i < 8; i++)
                box.Vertices.Add(new Point3f(v[(i & 1) == 0 ? 0 : 3], v[(i & 2) == 0 ? 1 : 4], v[(i & 4) == 0 ? 2 : 5]));
            foreach (var f in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } })
                box.Faces.Add(new MeshFace(f[0], f[1], f[2], f[3]));
            doc.Objects.AddMesh(box);
            return true;
        }
    }
}
