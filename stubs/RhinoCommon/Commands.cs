// Stand-in for RhinoCommon's Rhino.Commands and Rhino.PlugIns: the base classes the host creates and runs.
using System.Collections.Generic;

namespace Rhino.PlugIns
{
    public abstract class PlugIn { }
}

namespace Rhino.Commands
{
    /// <summary>
    /// RhinoCommon's Result has more members, such as UnknownCommand and ExitRhino.
    /// </summary>
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        internal static readonly List<Command> Registered = new List<Command>();

        protected Command() { Registered.Add(this); }

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public bool WriteSelectedObjectsOnly { get; set; }
    }
}
