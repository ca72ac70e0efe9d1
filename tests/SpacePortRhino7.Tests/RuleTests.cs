/*
 * xUnit tests for the plug-in's rules: name sanitizing, unit and scene-size conversion, email
 * checks, saved credentials, the service's token check, USD mesh, instance and merge output,
 * MaterialX files and texture lookup. Tests that need an open model build a copy with the fixture
 * and run on its UI thread. The others call the classes directly and write into fresh temporary
 * folders. Every test in the "Rhino" collection shares the one fixture and runs one after another.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Valvavex.Usd;
using Xunit;

namespace SpacePortRhino7.Tests
{
    [Collection("Rhino")]
    public class RuleTests
    {
        private readonly RhinoFixture rhino;
        /// <summary>
        /// xUnit passes in the shared fixture, created once for the whole collection.
        /// </summary>
        public RuleTests(RhinoFixture rhino) { this.rhino = rhino; }

        /// <summary>
        /// A new GUID-named folder for each call keeps files from different tests apart.
        /// </summary>
        private static string TempFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sp7-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void SanitizingKeepsNamesSafeForFilesAndPrims()
        {
            // Spaces and hyphens become underscores, so "my model-1" gives "my_model_1".
            Assert.Equal("my_model_1", IOHandling.sanitizeString("my model-1"));
            // A name that starts with a digit gets a leading underscore.
            Assert.Equal("_3D_Site", IOHandling.sanitizeString("3D Site"));
            Assert.Equal(string.Empty, IOHandling.sanitizeString("   "));
            // The slashes stay, while the space and the dot inside each path part become
            // underscores.
            Assert.Equal("/World/my_model/Geo_1", IOHandling.sanitizePath("/World/my model/Geo.1"));
        }

        [Fact]
        public void LengthsAndSceneDimensionsAreInCentimetresOfTheModelUnits()
        {
            // The model is in millimetres, so 1000 units are 100 cm.
            rhino.Run(rhino.NewModel(m => m["units"] = "Millimeters"));
            Assert.Equal(100.0, RhinoUnits.SystemUnitsToCentimeters(1000), 6);
            rhino.Run(rhino.NewModel(m => m["units"] = "Feet"));
            // The model is in feet, so 1 unit is 30.48 cm.
            Assert.Equal(30.48, RhinoUnits.SystemUnitsToCentimeters(1), 6);

            //the tree placed at x = 100 m stretches the scene; its leaf reaches 0.8 m further
            rhino.Run(rhino.NewModel(m => m["instances"][0]["xform"][3] = 100));
            var dimensions = RhinoUnits.GetSceneBoundaryDimensions();
            // 10580 cm is 105.8 m.
            Assert.Equal(10580.0, dimensions.Item1, 3);
            Assert.Equal(1000.0, dimensions.Item2, 3);
        }

        [Fact]
        public void OnlyWellFormedEmailAddressesAreValid()
        {
            var api = new SFApi();
            Assert.True(api.IsValidEmail("demo@example.com"));
            Assert.False(api.IsValidEmail("not-an-email"));
            // A domain with no dot is rejected, as are a space and an empty string.
            Assert.False(api.IsValidEmail("demo@localhost"));
            Assert.False(api.IsValidEmail("de mo@example.com"));
            Assert.False(api.IsValidEmail(""));
        }

        [Fact]
        public void SavedCredentialsAreEncryptedAndReadBack()
        {
            // LocalPath points the save file at a fresh folder, so no saved login already on the
            // machine is read or overwritten.
            var api = new SFApi { LocalPath = TempFolder() };

            api.WriteAuthSaveData("demo@example.com", "demo-password");

            // Single requires exactly one user entry after one write.
            var user = XElement.Load(Path.Combine(api.LocalPath, "SFAuthSave.xml")).Elements().Single();
            // The stored email is not plain text, yet Decrypt gives it back unchanged.
            Assert.NotEqual("demo@example.com", user.Element("Email").Value);
            Assert.Equal("demo@example.com", api.Decrypt(user.Element("Email").Value));
            Assert.Equal("demo-password", api.Decrypt(user.Element("Password").Value));
        }

        [Fact]
        public void TheServiceRefusesATokenItDidNotGive()
        {
            var api = new SFApi { ChosenSubdomain = "demo" };
            api.SetUserEmail("demo@example.com");

            // Reading .Result wraps the task's failure in an AggregateException, so the HTTP error
            // is found as its inner exception.
            var refused = Assert.Throws<AggregateException>(() => api.GetScenes(new JObject { ["plugin_auth_token"] = "made-up" }).Result);
            Assert.IsType<HttpRequestException>(refused.InnerException);
            // Publishing with the same unknown token reports false instead of throwing.
            Assert.False(api.PublishSceneAsync(1, "made-up", "demo@example.com").Result);
        }

        [Fact]
        public void MeshFacesAndInstanceMatricesAreWrittenAsUsdExpectsThem()
        {
            string path = Path.Combine(TempFolder(), "stage.usd");
            var stage = new UsdStage();
            Assert.True(stage.CreateNewStage(0.01, path, "M"));

            // Each bracket group is one face: the triangle and the quad become counts [3, 4] and
            // their indices are flattened in order.
            stage.CreateMesh("A/B", "Mat", "(0, 0, 0)(1, 0, 0)(1, 1, 0)(0, 1, 0)", "", "", "(0, 1, 2)(0, 2, 3, 1)", false);
            // The translation 5, 6, 7 is in the fourth column of the string, but USD writes it as
            // the last row, (5, 6, 7, 1).
            stage.CreateInstance("/World/M/Geometry/Tree", "1 0 0 5 0 1 0 6 0 0 1 7 0 0 0 1");
            stage.SaveStage();

            string usd = File.ReadAllText(path);
            Assert.Contains("int[] faceVertexCounts = [3, 4]", usd);
            Assert.Contains("int[] faceVertexIndices = [0, 1, 2, 0, 2, 3, 1]", usd);
            Assert.DoesNotContain("normals", usd);
            Assert.Contains("matrix4d xformOp:transform = ( (1, 0, 0, 0), (0, 1, 0, 0), (0, 0, 1, 0), (5, 6, 7, 1) )", usd);
            Assert.Contains("prepend references = </World/M/Geometry/Tree>", usd);
        }

        [Fact]
        public void MergedChunksBecomeOneSelfContainedOptimisedStage()
        {
            string folder = TempFolder();
            // Both chunks define the same Walls mesh and Mat material, so the merge must collapse
            // the duplicates.
            var chunks = new[] { "Chunk_1.usd", "Chunk_2.usd" }.Select(name => Path.Combine(folder, name)).ToList();
            foreach (var chunk in chunks)
            {
                var chunkStage = new UsdStage();
                Assert.True(chunkStage.CreateNewStage(0.01, chunk, "M") && chunkStage.OpenStage(chunk));
                chunkStage.CreateMaterials(new[] { "Mat" });
                chunkStage.CreateMesh("Walls", "Mat", "(0, 0, 0)(1, 0, 0)(1, 1, 0)", "", "", "(0, 1, 2)", false);
                chunkStage.SaveStage();
            }

            var stage = new UsdStage();
            stage.CreateNewStage(0.01, Path.Combine(folder, "SF_Export.usd"), "M");
            stage.MergeUsdFiles(chunks);
            // The optimised stage is written beside the export with "_Optimised" added to its file
            // name.
            stage.OptimizeStage();

            var merged = File.ReadAllLines(Path.Combine(folder, "SF_Export_Optimised.usd")).Select(l => l.Trim()).ToList();
            Assert.Equal(1, merged.Count(l => l == "def Xform \"Walls\""));
            Assert.Equal(1, merged.Count(l => l == "def Material \"Mat\" ("));
            // The Walls Xform and Mat each appear once, but both meshes are kept.
            Assert.Equal(2, merged.Count(l => l.StartsWith("def Mesh")));

            var reopened = new UsdStage();
            Assert.True(reopened.OpenStage(Path.Combine(folder, "SF_Export_Optimised.usd")));
            // Optimising the optimised file again must give identical lines, so the step is stable
            // when repeated.
            reopened.OptimizeStage();
            Assert.Equal(merged, File.ReadAllLines(Path.Combine(folder, "SF_Export_Optimised_Optimised.usd")).Select(l => l.Trim()));
        }

        [Fact]
        public void MaterialXHoldsTheSurfaceItsValuesAndTextures()
        {
            string folder = TempFolder();
            // A scale of one on every axis for each vector this test does not check.
            float[] noScale = { 1, 1, 1 };

            // The base colour's fourth value, 0.5, is written as the opacity in all three
            // channels, and the tiling 3, 4, 1 is written as "3, 4".
            new Materials().CreateMaterialX(folder, "Wood", "", "", "", "Textures/wood_normal.png", "",
                new[] { 0.5f, 0.25f, 1f, 0.5f }, 0.3f, 0.7f, noScale, noScale, noScale, new[] { 3f, 4f, 1f }, noScale);

            var doc = XElement.Load(Path.Combine(folder, "Wood.mtlx"));
            // Reads the one attribute of the named input that is neither name nor type, whether it
            // holds a value or a node name.
            string Input(string node, string input) => doc.Elements(node).Single().Elements("input")
                .Single(i => (string)i.Attribute("name") == input).Attributes().Single(a => a.Name != "name" && a.Name != "type").Value;
            Assert.Equal("0.5, 0.25, 1", Input("standard_surface", "base_color"));
            Assert.Equal("0.3", Input("standard_surface", "metalness"));
            Assert.Equal("0.7", Input("standard_surface", "specular_roughness"));
            Assert.Equal("0.5, 0.5, 0.5", Input("standard_surface", "opacity"));
            Assert.Equal("Wood_normalmap", Input("standard_surface", "normal"));
            Assert.Equal("Textures/wood_normal.png", Input("tiledimage", "file"));
            Assert.Equal("3, 4", Input("tiledimage", "uvtiling"));
            Assert.Equal("Wood_shader", Input("surfacematerial", "surfaceshader"));
        }

        [Fact]
        public void TexturesAreLookedForBesideTheModelFileAndBelowIt()
        {
            string model = rhino.NewModel(m =>
            {
                // The texture's old absolute path does not exist, but brick.png lies beside the
                // model file.
                m["materials"][0]["textures"][0]["file"] = "/nowhere/brick.png";
                // bark.png is copied into a textures folder below the model, while gone.png exists
                // nowhere.
                m["materials"][1]["textures"] = JArray.Parse("[{ 'slot': 'Bitmap', 'file': '/old/bark.png' }, { 'slot': 'Bump', 'file': '/old/gone.png' }]");
            });
            string folder = Path.GetDirectoryName(model);
            Directory.CreateDirectory(Path.Combine(folder, "textures"));
            File.Copy(Path.Combine(folder, "brick.png"), Path.Combine(folder, "textures", "bark.png"));
            // A GUID model name keeps each run's export folder separate.
            var details = new ProjectDetails { ClientName = "rules", SceneName = "lookup", ModelName = Guid.NewGuid().ToString("N") };
            var settings = new ExportSettings(details);
            Directory.CreateDirectory(settings.SfDirectory);

            rhino.Run(model);
            // This runs on the UI thread, and a new label is passed that no window shows.
            rhino.UI(() => new RhinoMaterials().ProcessRhinoMaterials(RhinoDoc.ActiveDoc, new Eto.Forms.Label(), details, settings));

            // Found textures are listed with their new paths, in material order.
            Assert.Equal(new[] { Path.Combine(folder, "brick.png"), Path.Combine(folder, "textures", "bark.png") }, details.Textures);
            // The texture that was not found keeps its old path and is also written to
            // missing_textures.txt.
            Assert.Equal(new[] { "/old/gone.png" }, details.MissingTextures);
            Assert.Equal("/old/gone.png", File.ReadAllText(Path.Combine(settings.SfDirectory, "missing_textures.txt")).Trim());
        }
    }
}
