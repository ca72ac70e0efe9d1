/*
 * Runs the plug-in's commands on new models through the shared RhinoFixture and checks what they
 * leave behind. The tests cover layer colours saved back to the model file, the lines printed for
 * nested block instances, and how the export window's headers fold panels and change colour on
 * hover.
 */
using System.IO;
using System.Linq;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SpacePortRhino7.Tests
{
    [Collection("Rhino")]
    public class CommandTests
    {
        private readonly RhinoFixture rhino;
        public CommandTests(RhinoFixture rhino) { this.rhino = rhino; }

        [Fact]
        public void RandomizeLayerColorsRecoloursLayersThatAreNotDeletedAndSaveWritesThem()
        {
            var model = rhino.NewModel();
            var before = JObject.Parse(File.ReadAllText(model))["layers"].ToDictionary(l => (string)l["name"], l => l["color"].ToString());

            rhino.Run(model, "SF_RandomizeLayerColors", "Save");

            foreach (var layer in JObject.Parse(File.ReadAllText(model))["layers"])
            {
                // A layer with no "deleted" key counts as live. Live layers must get a new colour,
                // and deleted ones must keep theirs.
                bool changed = before[(string)layer["name"]] != layer["color"].ToString();
                Assert.Equal(!(bool)(layer["deleted"] ?? false), changed);
            }
        }

        [Fact]
        public void TraverseBlockHierarchyPrintsTheWorldTransformOfInstancesDeeperThanOneLevel()
        {
            int mark = rhino.Output.Length;

            // Tree 1 turned 90 degrees about Z and moved 10 along X: Leaf A (x 0.5, z 1 in Branch A, at z 2 in the tree) lands at (10, 0.5, 3).
            rhino.Run(rhino.NewModel(m => m["instances"][0]["xform"] = new JArray(0, -1, 0, 10, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1)), "SF_TraverseBlockHierarchy");

            // Exactly one Depth: line is expected, so an instance one level deep prints nothing.
            // The leaf's point (0.5, 0, 3) in the tree, turned and moved, gives x = -0 + 10 = 10,
            // y = 0.5, z = 3, which is the matrix's last column.
            var printed = rhino.Output.Substring(mark).Split('\n').Where(l => l.StartsWith("Depth:")).ToList();
            Assert.Equal(new[] { "Depth: 2, Instance Name: Leaf A, Transformation Matrix: [0, -1, 0, 10; 1, 0, 0, 0.5; 0, 0, 1, 3; 0, 0, 0, 1]" },
                printed.Select(l => l.TrimEnd('\r')));
        }

        [Fact]
        public void ValvavexExportOpensTheWindowWhoseHeadersFoldTheirPanels()
        {
            var window = rhino.OpenWindow(rhino.NewModel());

            rhino.UI(() =>
            {
                Assert.True(window.Visible);
                Assert.StartsWith("version:", window.lblPluginVersion.Text);
                Assert.Equal(new[] { "1. Login", "2. Scene", "3. Options", "4. Model/s", "5. Process" },
                    new[] { window.lblLogin, window.lblScenes, window.lblOptions, window.lblModels, window.lblProcess }.Select(l => l.Text));
            });
            int height = rhino.UI(() => window.Height);

            // Clicking a header hides its panel, and the window must then lose exactly 160 in
            // height. A second click shows the panel again.
            rhino.Raise(window.lblLogin, "OnMouseUp", RhinoFixture.PrimaryClick);
            rhino.UI(() => Assert.False(window.layoutLogin.Visible));
            rhino.WaitFor(() => window.Height == height - 160, "the window to shrink", 10);
            rhino.Raise(window.lblLogin, "OnMouseUp", RhinoFixture.PrimaryClick);
            rhino.UI(() => Assert.True(window.layoutLogin.Visible));

            // PrimaryClick is reused as the hover event arguments. Entering turns the header
            // Secondary, and leaving turns it back to Primary.
            rhino.Raise(window.lblLogin, "OnMouseEnter", RhinoFixture.PrimaryClick);
            Assert.Equal(UIColors.Secondary, rhino.UI(() => window.lblLogin.TextColor));
            rhino.Raise(window.lblLogin, "OnMouseLeave", RhinoFixture.PrimaryClick);
            Assert.Equal(UIColors.Primary, rhino.UI(() => window.lblLogin.TextColor));
        }
    }
}
