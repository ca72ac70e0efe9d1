/*
 * Gives every layer in the document that isn't deleted a new random opaque colour, writes each
 * change back to the layer table and redraws the views so the new colours show at once.
 */
using System;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.DocObjects.Tables;
using Eto.Forms;

namespace SpacePortRhino7.Commands
{
    public class RandomizeLayerColors : Rhino.Commands.Command
    {
        public RandomizeLayerColors()
        {
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static RandomizeLayerColors Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "SF_RandomizeLayerColors";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            LayerTable layerTable = doc.Layers;
            Random rnd = new Random();

            foreach (Rhino.DocObjects.Layer layer in layerTable)
            {
                if (!layer.IsDeleted)
                {
                    
                    // Next(256) yields 0 to 255 for each channel, and this FromArgb overload sets
                    // alpha to 255.
                    Color randomColor = Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256));

                    layer.Color = randomColor;
                    // The new colour reaches the document's layer table through CommitChanges.
                    layer.CommitChanges();
                }
            }

            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
