/*
 * Holds a USD scene as a tree of UsdPrim nodes and writes it as usda text. CreateNewStage or
 * OpenStage must run first: they set the root, the file path and the model name that ModelPrim
 * uses to reach /World/<model>. CreateMaterials, CreateMesh and CreateInstance then add prims
 * below it, and nothing reaches disk until SaveStage or OptimizeStage. MergeUsdFiles parses files
 * in the form this class writes and folds their prims in by path, keeping values the stage already
 * has. Prims are found or made by name through Child, so a name already present is reused whatever
 * type is passed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Valvavex.Usd
{
    //a USD stage kept in memory and written in USD's text format (usda 1.0): /World/<model> holds
    //Materials, Geometry/<layer path>/<meshes> and Instances; one stage per instance, nothing shared
    public class UsdStage
    {
        private static readonly CultureInfo culture = CultureInfo.InvariantCulture;

        private string stagePath;
        private string modelName;
        /// <summary>
        /// 0.01 means one unit is a centimetre. It is used until a stage is created or opened, and
        /// Parse falls back to it when a header lacks metersPerUnit.
        /// </summary>
        private double metersPerUnit = 0.01;
        private UsdPrim root;

        /// <summary>
        /// Child creates missing prims, so reading this can add prims. After UnloadStage, root is
        /// null and this throws.
        /// </summary>
        private UsdPrim ModelPrim => root.Child("World", "Xform").Child(modelName, "Xform");

        public bool CreateNewStage(double metresPerUnit, string path, string modelName)
        {
            try
            {
                stagePath = path;
                this.modelName = modelName;
                metersPerUnit = metresPerUnit;
                // The root has no name or type and is never written itself; only its children are.
                root = new UsdPrim(null, null);
                root.Child("World", "Xform").Child(modelName, "Xform");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                // The empty stage is written at once, so the file exists right after creation. Any
                // exception gives false.
                SaveStage();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool OpenStage(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            // The out argument overwrites the field with the file's own metersPerUnit.
            root = Parse(File.ReadAllLines(path), out metersPerUnit);
            stagePath = path;
            // A model name from an earlier create or open on this instance is kept. Otherwise the
            // first child of World is used. A file without one returns false, with root and
            // stagePath already replaced.
            modelName = modelName ?? root.Child("World", "Xform").Children.FirstOrDefault()?.Name;
            return modelName != null;
        }

        //a Material prim for each name, pointing at ./Materials/<name>.mtlx
        public void CreateMaterials(IEnumerable<string> materialNames)
        {
            var materials = ModelPrim.Child("Materials", "Scope");
            foreach (var name in materialNames)
            {
                // For Oak the value is @./Materials/Oak.mtlx@</MaterialX/Materials/Oak>, a path
                // relative to the stage file. SetMetadata replaces the entry, so repeated names do
                // not duplicate it.
                materials.Child(name, "Material").SetMetadata("prepend references", $"@./Materials/{name}.mtlx@</MaterialX/Materials/{name}>");
            }
        }

        //points, normals and uvs come as "(x, y, z)(x, y, z)..", faces as "(a, b, c)(a, b, c, d).."
        public void CreateMesh(string layerPath, string materialName, string points, string normals, string uvs, string faces, bool isInstanceable)
        {
            var parent = ModelPrim.Child("Geometry", "Xform");
            // "Walls/Inner" nests Geometry/Walls/Inner. Empty segments are dropped, so doubled,
            // leading or trailing slashes add no prims.
            foreach (var segment in layerPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                parent = parent.Child(segment, "Xform");
            }
            // "(0, 1, 2)(2, 3, 0, 1)" gives counts [3, 4] and indices [0, 1, 2, 2, 3, 0, 1].
            // Indices are copied as text, not checked.
            var faceGroups = Regex.Matches(faces, @"\(([^)]*)\)").Cast<Match>()
                .Select(m => m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray()).ToList();

            // A new Guid per call keeps every mesh distinct, so meshes never merge. The Mesh_
            // prefix stops the name from starting with a digit.
            var mesh = parent.Child("Mesh_" + Guid.NewGuid().ToString("N"), "Mesh");
            mesh.SetMetadata("prepend apiSchemas", "[\"MaterialBindingAPI\"]");
            mesh.SetProperty("int[] faceVertexCounts", "[" + string.Join(", ", faceGroups.Select(f => f.Length)) + "]");
            mesh.SetProperty("int[] faceVertexIndices", "[" + string.Join(", ", faceGroups.SelectMany(f => f)) + "]");
            mesh.SetProperty("point3f[] points", UsdArray(points));
            if (!string.IsNullOrEmpty(normals))
            {
                // Vertex interpolation means one normal per point, in point order; the uvs below
                // follow the same rule.
                mesh.SetProperty("normal3f[] normals", UsdArray(normals) + " (interpolation = \"vertex\")");
            }
            if (!string.IsNullOrEmpty(uvs))
            {
                mesh.SetProperty("texCoord2f[] primvars:st", UsdArray(uvs) + " (interpolation = \"vertex\")");
            }
            // With no subdivision scheme, renderers draw the polygons as given.
            mesh.SetProperty("uniform token subdivisionScheme", "\"none\"");
            // The binding points at Materials/<name> under the model; nothing checks that the
            // material exists.
            mesh.SetProperty("rel material:binding", $"</World/{modelName}/Materials/{materialName}>");
        }

        //the 16 numbers come row by row with the translation in the last column; USD's row-vector matrix is their transpose;
        //the instance goes under Geometry/<layerPath> when one is given (an instance inside another prototype), else under Instances
        public void CreateInstance(string prototypePath, string matrix, string layerPath = null)
        {
            // Needs at least 16 numbers separated by spaces, or indexing below throws. Output row
            // r takes m[r], m[4+r], m[8+r], m[12+r]. Input "1 0 0 5 0 1 0 0 0 0 1 0 0 0 0 1" makes
            // the last row "(5, 0, 0, 1)", the translation where USD expects it.
            var m = matrix.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, culture)).ToArray();
            var rows = Enumerable.Range(0, 4).Select(row =>
                "(" + string.Join(", ", Enumerable.Range(0, 4).Select(col => m[col * 4 + row].ToString("R", culture))) + ")");

            // Here layerPath is used as one prim name, not split at slashes as in CreateMesh.
            var parent = layerPath == null ? ModelPrim.Child("Instances", "Xform") : ModelPrim.Child("Geometry", "Xform").Child(layerPath, "Xform");
            var instance = parent.Child("Instance_" + Guid.NewGuid().ToString("N"), "Xform");
            instance.SetMetadata("instanceable", "true");
            instance.SetMetadata("prepend references", "<" + prototypePath + ">");
            // USD applies only ops listed in xformOpOrder, so without the next line the transform
            // would have no effect.
            instance.SetProperty("matrix4d xformOp:transform", "( " + string.Join(", ", rows) + " )");
            instance.SetProperty("uniform token[] xformOpOrder", "[\"xformOp:transform\"]");
        }

        //brings the prims of each file into this stage; prims of the same path are merged
        public void MergeUsdFiles(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                // A merged file's metersPerUnit is discarded. Where both have the same key, the
                // value already in this stage wins.
                root.MergeFrom(Parse(File.ReadAllLines(file), out _));
            }
        }

        public void SaveStage() => File.WriteAllText(stagePath, ToUsda());

        //writes <name>_Optimised.usd beside the stage: one self-contained file holding everything merged into it
        public void OptimizeStage()
        {
            // SF_Export.usd gives SF_Export_Optimised.usd in the same folder. The text is the same
            // as SaveStage writes.
            string optimisedPath = Path.Combine(Path.GetDirectoryName(stagePath), Path.GetFileNameWithoutExtension(stagePath) + "_Optimised.usd");
            File.WriteAllText(optimisedPath, ToUsda());
        }

        /// <summary>
        /// Until the next CreateNewStage or OpenStage, every call that reaches ModelPrim or ToUsda
        /// throws.
        /// </summary>
        public void UnloadStage() => root = null;

        /// <summary>
        /// "(1, 2)(3, 4)" becomes "[(1, 2), (3, 4)]". Only groups written with no space between
        /// them are separated.
        /// </summary>
        private static string UsdArray(string groups) => "[" + groups.Replace(")(", "), (") + "]";

        private string ToUsda()
        {
            var usda = new StringBuilder();
            usda.AppendLine("#usda 1.0").AppendLine("(");
            usda.AppendLine("    defaultPrim = \"World\"");
            usda.AppendLine("    metersPerUnit = " + metersPerUnit.ToString("R", culture));
            usda.AppendLine("    upAxis = \"Z\"").AppendLine(")");
            // Only the root's children are written, so World sits at top level, matching
            // defaultPrim.
            foreach (var prim in root.Children)
            {
                usda.AppendLine();
                prim.Write(usda, "");
            }
            return usda.ToString();
        }

        //reads the usda subset this class writes: one property a line, prim metadata between ( and )
        private static UsdPrim Parse(string[] lines, out double metersPerUnit)
        {
            // StartsWith checks the untrimmed lines, so only an unindented def ends the header,
            // and the body starts at it.
            var header = Regex.Match(string.Join("\n", lines.TakeWhile(l => !l.StartsWith("def "))), @"metersPerUnit = (\S+)");
            metersPerUnit = header.Success ? double.Parse(header.Groups[1].Value, culture) : 0.01;
            var parsedRoot = new UsdPrim(null, null);
            var stack = new Stack<UsdPrim>();
            stack.Push(parsedRoot);
            UsdPrim pending = null;
            bool inMetadata = false;
            foreach (var raw in lines.SkipWhile(l => !l.StartsWith("def ")))
            {
                string line = raw.Trim();
                // `def Mesh "Mesh_ab" (` gives type Mesh, name Mesh_ab and a metadata block to
                // follow. Without the trailing " (", no metadata is expected.
                var def = Regex.Match(line, "^def (\\w+) \"([^\"]+)\"( \\()?$");
                if (def.Success)
                {
                    // Child merges prims of the same name under one parent.
                    pending = stack.Peek().Child(def.Groups[2].Value, def.Groups[1].Value);
                    inMetadata = def.Groups[3].Success;
                }
                else if (inMetadata)
                {
                    // Metadata splits at the first " = ", so keys with spaces such as "prepend
                    // references" survive.
                    if (line == ")") inMetadata = false;
                    else pending.SetMetadata(line.Substring(0, line.IndexOf(" = ")), line.Substring(line.IndexOf(" = ") + 3));
                }
                else if (line == "{") stack.Push(pending);
                else if (line == "}") stack.Pop();
                else if (line.Length > 0) stack.Peek().SetProperty(line.Substring(0, line.IndexOf(" = ")), line.Substring(line.IndexOf(" = ") + 3));
            }
            return parsedRoot;
        }

        private class UsdPrim
        {
            /// <summary>
            /// Lists keep the order of insertion, so output is stable. Set moves a replaced key to
            /// the end.
            /// </summary>
            private readonly List<KeyValuePair<string, string>> metadata = new List<KeyValuePair<string, string>>();
            private readonly List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();

            public UsdPrim(string name, string type) { Name = name; Type = type; }

            public string Name { get; }
            public string Type { get; }
            public List<UsdPrim> Children { get; } = new List<UsdPrim>();

            //the child of that name, made when it isn't there
            public UsdPrim Child(string name, string type)
            {
                // Lookup is by name only.
                var child = Children.FirstOrDefault(c => c.Name == name);
                if (child == null)
                {
                    child = new UsdPrim(name, type);
                    Children.Add(child);
                }
                return child;
            }

            public void SetMetadata(string key, string value) => Set(metadata, key, value);
            public void SetProperty(string key, string value) => Set(properties, key, value);

            public void MergeFrom(UsdPrim other)
            {
                // The other prim's entries are added only for keys missing here, and existing
                // values are kept.
                other.metadata.ForEach(m => { if (metadata.All(x => x.Key != m.Key)) metadata.Add(m); });
                other.properties.ForEach(p => { if (properties.All(x => x.Key != p.Key)) properties.Add(p); });
                other.Children.ForEach(c => Child(c.Name, c.Type).MergeFrom(c));
            }

            public void Write(StringBuilder usda, string indent)
            {
                usda.Append(indent).Append("def ").Append(Type).Append(" \"").Append(Name).Append('"');
                if (metadata.Count > 0)
                {
                    usda.AppendLine(" (");
                    metadata.ForEach(m => usda.Append(indent).Append("    ").Append(m.Key).Append(" = ").AppendLine(m.Value));
                    usda.Append(indent).Append(')');
                }
                usda.AppendLine().Append(indent).AppendLine("{");
                properties.ForEach(p => usda.Append(indent).Append("    ").Append(p.Key).Append(" = ").AppendLine(p.Value));
                foreach (var child in Children)
                {
                    // A blank line goes between children, and before the first child only when
                    // properties precede it.
                    if (properties.Count > 0 || child != Children[0]) usda.AppendLine();
                    child.Write(usda, indent + "    ");
                }
                usda.Append(indent).AppendLine("}");
            }

            private static void Set(List<KeyValuePair<string, string>> list, string key, string value)
            {
                list.RemoveAll(x => x.Key == key);
                list.Add(new KeyValuePair<string, string>(key, value));
            }
        }
    }
}
