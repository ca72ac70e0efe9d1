/*
 * Rhino plug-in class; its constructor stores the created object in the static Instance so other
 * code can reach the loaded plug-in.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using Newtonsoft.Json;
using SpacePortRhino7.Utilities; 
using Eto.Forms;
using Eto.Drawing;

namespace SpacePortRhino7
{
    public class SpacePortRhino7 : Rhino.PlugIns.PlugIn
    {
        public SpacePortRhino7()
        {
            Instance = this;
        }

        public static SpacePortRhino7 Instance { get; private set; }
    }
}
