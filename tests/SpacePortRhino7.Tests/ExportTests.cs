/*
 * Exports new models from the plug-in window after logging in to the demo account and selecting a
 * scene, usually a freshly named one. The tests check the files written under the common
 * application data folder and the zip that reaches the scenes service's upload folder. They also
 * check the red refusals for a published scene, an oversize texture, a mesh with too many vertices
 * and an ended session, and take an oversized model through the bounding box the window offers.
 * Export clicks the button, then waits up to 180 for the given status with the button shown again.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace SpacePortRhino7.Tests
{
    [Collection("Rhino")]
    public class ExportTests
    {
        private readonly RhinoFixture rhino;
        public ExportTests(RhinoFixture rhino) { this.rhino = rhino; }

        /// <summary>
        /// For scene Export_1a2b3c4d and model sample_model this gives
        /// &lt;CommonApplicationData&gt;/ValvaVex/demo/Export_1a2b3c4d/sample_model, where that
        /// export writes its files.
        /// </summary>
        private static string ExportFolder(string scene, string model) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValvaVex", "demo", scene, model);

        private static string NewSceneName() => "Export_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private static string[] Entries(string zipPath)
        {
            // Full entry names keep their folders, as in Textures/brick wall.png.
            using (var zip = ZipFile.OpenRead(zipPath)) return zip.Entries.Select(e => e.FullName).ToArray();
        }

        private MainUI OpenAndSelect(string model, string scene)
        {
            var window = rhino.OpenWindow(model);
            rhino.LoginAndSelectScene(window, scene);
            return window;
        }

        private void Export(MainUI window, string finished)
        {
            rhino.UI(() => window.btnExport.PerformClick());
            rhino.WaitFor(() => window.lblStatus.Text == finished && window.btnExport.Visible, finished, 180);
        }

        [Fact]
        public void OfflineExportWritesTheUsdFilesMaterialsAndMissingTextures()
        {
            string scene = NewSceneName();
            //a material and a texture whose names have spaces, and a block holding two instances of another
            string model = rhino.NewModel(m =>
            {
                m["materials"][0]["textures"][0]["file"] = "brick wall.png";
                m["materials"][1]["name"] = "Tree Bark";
                // Block parts that used Bark are moved to the renamed material, so they still
                // point at a material that exists.
                foreach (var part in m["blocks"].SelectMany(block => block["objects"]).Where(o => (string)o["material"] == "Bark")) part["material"] = "Tree Bark";
                ((JArray)m["blocks"][1]["objects"]).Add(JObject.Parse("{name:'Leaf B',layer:'Trees',block:'Leaf',xform:[1,0,0,-0.5, 0,1,0,0, 0,0,1,1.5, 0,0,0,1]}"));
            });
            // The renamed texture is made by copying brick.png, so the export can find it.
            File.Copy(Path.Combine(Path.GetDirectoryName(model), "brick.png"), Path.Combine(Path.GetDirectoryName(model), "brick wall.png"));
            var window = OpenAndSelect(model, scene);
            // Offline, the button reads Export Model, and the run ends in Export Finished rather
            // than an upload.
            rhino.UI(() => window.chkOfflineMode.Checked = true);
            Assert.Equal("Export Model", rhino.UI(() => window.btnExport.Text));

            Export(window, "Export Finished.");

            string folder = ExportFolder(scene, "sample_model");
            string usd = File.ReadAllText(Path.Combine(folder, "SF_Export.usd"));
            Assert.StartsWith("#usda 1.0", usd);
            Assert.Contains("metersPerUnit = 0.01", usd);
            Assert.Contains("point3f[] points = [(0, 0, 0), (400, 0, 0), (400, 0, 300), (0, 0, 300)]", usd);
            Assert.Contains("normal3f[] normals = [(0, -1, 0), (0, -1, 0), (0, -1, 0), (0, -1, 0)]", usd);
            Assert.Contains("texCoord2f[] primvars:st = [(0, 0), (1, 0), (1, 1), (0, 1)]", usd);
            Assert.Contains("rel material:binding = </World/sample_model/Materials/Brick>", usd);
            Assert.Contains("prepend references = @./Materials/Brick.mtlx@</MaterialX/Materials/Brick>", usd);
            Assert.Equal(3, usd.Split('\n').Count(l => l.Trim().StartsWith("def Mesh")));
            Assert.False(File.Exists(Path.Combine(folder, "SF_Export_Optimised.usd")));

            string instances = File.ReadAllText(Path.Combine(folder, "SF_Export_Instances.usd"));
            Assert.Contains("prepend references = </World/sample_model/Geometry/Tree>", instances);
            Assert.Contains("instanceable = true", instances);
            Assert.Contains("rel material:binding = </World/sample_model/Materials/Tree_Bark>", instances);
            // The space in Tree Bark becomes an underscore in the material path, and the spaced
            // name appears nowhere in the file.
            Assert.DoesNotContain("Tree Bark", instances);
            //the leaf is written once and placed twice inside the branch, which the tree places in turn
            Assert.Equal(2, instances.Split('\n').Count(l => l.Trim().StartsWith("def Mesh")));
            Assert.Contains("prepend references = </World/sample_model/Geometry/Branch>", instances);
            Assert.Equal(2, instances.Split('\n').Count(l => l.Contains("prepend references = </World/sample_model/Geometry/Leaf>")));
            // Leaf B's move of (-0.5, 0, 1.5) is expected scaled by 100 as the row (-50, 0, 150,
            // 1), the translation sitting in the matrix's last row as USD writes it.
            Assert.Contains("(-50, 0, 150, 1)", instances);

            Assert.Contains("Brick.mtlx", Entries(Path.Combine(folder, "Materials.zip")));
            Assert.Contains("Textures/brick wall.png", Entries(Path.Combine(folder, "Materials.zip")));
            // The bark texture that cannot be found is listed both in missing_textures.txt and in
            // the window's list.
            Assert.Contains("missing_bark.png", File.ReadAllText(Path.Combine(folder, "missing_textures.txt")));
            Assert.True(new FileInfo(Path.Combine(folder, "export_log.txt")).Length > 0);
            Assert.Contains(rhino.UI(() => window.missingTexturesList.DataStore.Cast<object>().Select(o => o.ToString()).ToList()),
                t => t.EndsWith("missing_bark.png"));
        }

        [Fact]
        public void UploadSendsTheFinalZipWithTheChosenOptionsToTheScene()
        {
            // A unique file name lets the test find this export's zip by name among every upload
            // the service has kept.
            string model = rhino.NewModel(fileName: "upload_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".json");
            string modelName = Path.GetFileNameWithoutExtension(model);
            var window = OpenAndSelect(model, NewSceneName());
            rhino.UI(() =>
            {
                window.chkApplyGlobalUVW.Checked = true;
                window.chkSaveRhinoFile.Checked = true;
                window.sldrChunkAmount.Value = 11;
            });
            // The slider is read back rather than assumed to hold 11.
            int chunks = rhino.UI(() => window.sldrChunkAmount.Value);

            Export(window, "Upload Finished.");

            // SCENES_UPLOADS is the service's upload folder, with one subfolder per scene id.
            // Single demands exactly one zip named after this model.
            string uploaded = Directory.GetFiles(Environment.GetEnvironmentVariable("SCENES_UPLOADS"), modelName + ".zip", SearchOption.AllDirectories).Single();
            Assert.Equal(new[] { "SF_Export.usd", "SF_Export_Instances.usd", modelName + ".3dm", "Textures.zip", "Materials.zip", "materials.json", "project.json", "export_log.txt" },
                Entries(uploaded));
            using (var zip = ZipFile.OpenRead(uploaded))
            using (var reader = new StreamReader(zip.GetEntry("project.json").Open()))
            {
                var project = JObject.Parse(reader.ReadToEnd());
                // project.json must carry the global mapping flag that was ticked and the slider's
                // value as ChunkSize.
                Assert.True((bool)project["IsGlobalMappingEnabled"]);
                Assert.NotEqual(26, chunks);
                Assert.Equal(chunks, (int)project["ChunkSize"]);
            }
        }

        [Fact]
        public void AnUploadTheServiceRefusesEndsInTheErrorNotInUploadFinished()
        {
            var window = OpenAndSelect(rhino.NewModel(), NewSceneName());
            //the session ends on the service, as signing out elsewhere ends it
            var api = (SFApi)typeof(Commands.ValvavexRhinoExport).GetField("API", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Commands.ValvavexRhinoExport.Instance);
            using (var client = new HttpClient())
            using (var signOut = new HttpRequestMessage(HttpMethod.Delete, $"https://demo.{ApiEndpoints.SfUrl}{ApiEndpoints.Logout}"))
            {
                // The DELETE carries the header form the service parses, token first and then
                // email, so the window's session is ended before it exports.
                signOut.Headers.Authorization = new AuthenticationHeaderValue("Token", "token=" + api.GetChosenToken() + ", email=" + api.GetUserEmail());
                Assert.True(client.SendAsync(signOut).Result.IsSuccessStatusCode);
            }

            rhino.UI(() => window.btnExport.PerformClick());

            // The wait ends once the button is back and the status has moved past Exporting,
            // whatever the message, so the assert below can report a wrong one.
            rhino.WaitFor(() => window.btnExport.Visible && window.lblStatus.Text != "Exporting", "the end of the export", 180);
            Assert.Equal("Error during export: The Model has failed to upload. Please check connection.", rhino.UI(() => window.lblStatus.Text));
            Assert.Equal(UIColors.Red, rhino.UI(() => window.lblStatus.TextColor));
        }

        [Fact]
        public void APublishedSceneRefusesTheExport()
        {
            // Old_Town is the demo account's scene that has already been sent for processing.
            var window = OpenAndSelect(rhino.NewModel(), "Old_Town");

            rhino.UI(() => window.btnExport.PerformClick());

            rhino.WaitFor(() => window.lblStatus.Text.StartsWith("This scene has already been published"), "the refusal");
            Assert.Equal(UIColors.Red, rhino.UI(() => window.lblStatus.TextColor));
        }

        [Fact]
        public void ATextureOverTheLimitStopsTheExport()
        {
            string model = rhino.NewModel(m => m["materials"][0]["textures"][0]["file"] = "huge.png");
            // A 16385 by 1 bitmap is one pixel wider than the 16384 limit, which is enough to
            // refuse the export.
            using (var huge = new System.Drawing.Bitmap(16385, 1)) huge.Save(Path.Combine(Path.GetDirectoryName(model), "huge.png"));
            var window = OpenAndSelect(model, NewSceneName());

            rhino.UI(() => window.btnExport.PerformClick());

            rhino.WaitFor(() => window.lblStatus.Text.StartsWith("This model has textures that are larger than 16384x16384"), "the refusal");
            Assert.Equal(UIColors.Red, rhino.UI(() => window.lblStatus.TextColor));
        }

        [Fact]
        public void AnObjectWithTooManyVerticesStopsTheExportAndIsSelected()
        {
            string scene = NewSceneName();
            var window = OpenAndSelect(rhino.NewModel(), scene);
            var big = new Mesh();
            // 2,000,001 vertices lie on a grid 1000 wide, with vertex i at (i % 1000, i / 1000,
            // 0); for example, vertex 1500 sits at (500, 1, 0).
            big.Vertices.AddRange(Enumerable.Range(0, 2000001).Select(i => new Point3f(i % 1000, i / 1000, 0)));
            var bigObject = rhino.UI(() => RhinoDoc.ActiveDoc.Objects.FindId(RhinoDoc.ActiveDoc.Objects.AddMesh(big)));

            rhino.UI(() => window.btnExport.PerformClick());

            rhino.WaitFor(() => window.lblStatus.Text.StartsWith("Some objects have too many vertices"), "the refusal");
            // The refused object is left selected in the document.
            Assert.True(bigObject.IsSelected(false) > 0);

            //a second try reports the object once more, not once for each try
            rhino.UI(() => { window.layoutScenes.Visible = true; window.layoutModel.Visible = false; });
            rhino.SelectScene(window, scene);
            rhino.UI(() => window.btnExport.PerformClick());
            string log;
            using (var reader = new StreamReader(new FileStream(Path.Combine(ExportFolder(scene, "sample_model"), "export_log.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                log = reader.ReadToEnd(); //the log is still open for writing
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains(bigObject.Id + " has too many vertices")));
        }

        [Fact]
        public void AnOversizedModelWarnsAndExportsWithTheSizeOfANewBoundingBox()
        {
            string model = rhino.NewModel(m =>
            {
                m["units"] = "Kilometers";
                // With Kilometers as units, an x of 20000 puts a vertex 20,000,000 m out, past the
                // 10,000,000 m the warning names.
                m["objects"][2]["mesh"]["vertices"][1][0] = 20000;
            });
            var window = OpenAndSelect(model, NewSceneName());
            int mark = rhino.Output.Length;

            rhino.UI(() => window.btnExport.PerformClick());

            rhino.WaitFor(() => window.btnCreateBBox.Visible, "the Create Bounding Box button");
            Assert.Contains("Warning: The scene boundary exceeds 10000000 meters", rhino.Output.Substring(mark));

            var oldIn = Console.In;
            // The two input lines give the corners for the two clicks: a 2 by 2 by 2 box, then a 1
            // by 3 by 1 box.
            Console.SetIn(new StringReader("0,0,0 2,2,2\n0,0,0 1,3,1\n"));
            rhino.UI(() => window.btnCreateBBox.PerformClick());
            rhino.UI(() => window.btnCreateBBox.PerformClick());
            Console.SetIn(oldIn);
            rhino.UI(() =>
            {
                var doc = RhinoDoc.ActiveDoc;
                var layer = doc.Layers.FindName("SF_BoundingBox");
                // The box layer uses SF_BBox_mat and holds a single object after two clicks, and
                // the window stays open.
                Assert.Equal("SF_BBox_mat", doc.Materials[layer.RenderMaterialIndex].Name);
                Assert.Single(doc.Objects.FindByLayer(layer));
                Assert.True(window.Visible);
            });

            // Use Instances is turned off before the scene is selected again, so this export
            // flattens the tree.
            rhino.UI(() => { window.layoutScenes.Visible = true; window.layoutModel.Visible = false; window.chkUseInstances.Checked = false; });
            rhino.SelectScene(window, rhino.UI(() => window.cboExistingScenes.SelectedValue.ToString()));
            Export(window, "Upload Finished.");

            string scene = rhino.UI(() => window.cboExistingScenes.SelectedValue.ToString());
            var project = JObject.Parse(File.ReadAllText(Path.Combine(ExportFolder(scene, "sample_model"), "project.json")));
            // The size follows the second box: its 1 km and 3 km come out as 100000 and 300000,
            // which is centimetres, not the first box's 2 by 2.
            Assert.Equal(100000.0, (double)project["ModelSize"]["Item1"]);
            Assert.Equal(300000.0, (double)project["ModelSize"]["Item2"]);
            //with Use Instances off the tree's meshes are flattened into the model where the instance places them
            string usd = File.ReadAllText(Path.Combine(ExportFolder(scene, "sample_model"), "SF_Export.usd"));
            Assert.Contains("(1000000, 0, 200000)", usd);
        }
    }
}
