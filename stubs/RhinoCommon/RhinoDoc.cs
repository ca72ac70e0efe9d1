// Stand-in for RhinoCommon's RhinoDoc. A model is a plain JSON file of the stand-in's own (see README):
// unit system, layers, materials, mesh objects, blocks and top-level block instances.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        private static readonly JsonSerializerSettings s_json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        private RhinoDoc()
        {
            Objects = new ObjectTable(this);
        }

        public static RhinoDoc ActiveDoc { get; private set; }
        public string Path { get; private set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
        public LayerTable Layers { get; } = new LayerTable();
        public ObjectTable Objects { get; }
        public MaterialTable Materials { get; } = new MaterialTable();
        public InstanceDefinitionTable InstanceDefinitions { get; } = new InstanceDefinitionTable();
        public ViewTable Views { get; } = new ViewTable();

        /// <summary>Opens a model file and makes it the active document.</summary>
        public static RhinoDoc OpenFile(string path)
        {
            var model = JsonConvert.DeserializeObject<ModelFile>(File.ReadAllText(path), s_json);
            var doc = new RhinoDoc { Path = System.IO.Path.GetFullPath(path) };
            var folder = System.IO.Path.GetDirectoryName(doc.Path);
            if (Enum.TryParse(model.Units, true, out UnitSystem units)) doc.ModelUnitSystem = units;

            foreach (var m in model.Materials ?? new List<MaterialEntry>())
            {
                var material = new Material { Name = m.Name, DiffuseColor = ToColor(m.Diffuse, Color.White) };
                if (m.Pbr != null)
                {
                    material.ToPhysicallyBased();
                    var c = m.Pbr.BaseColor ?? new[] { 1f, 1f, 1f, 1f };
                    material.PhysicallyBased.BaseColor = new Color4f(c[0], c[1], c[2], c.Length > 3 ? c[3] : 1f);
                    material.PhysicallyBased.Metallic = m.Pbr.Metallic;
                    material.PhysicallyBased.Roughness = m.Pbr.Roughness;
                    material.PhysicallyBased.Opacity = m.Pbr.Opacity;
                }
                foreach (var t in m.Textures ?? new List<TextureEntry>())
                {
                    var scale = t.Scale ?? new[] { 1.0, 1.0 };
                    var uvw = Transform.Identity;
                    uvw.M00 = scale[0];
                    uvw.M11 = scale[1];
                    material.Textures.Add(new Texture
                    {
                        StoredName = t.File,
                        FileName = System.IO.Path.Combine(folder, t.File),
                        TextureType = (TextureType)Enum.Parse(typeof(TextureType), t.Slot, true),
                        UvwTransform = uvw
                    });
                }
                doc.Materials.Add(material);
            }

            foreach (var l in model.Layers ?? new List<LayerEntry>())
                doc.Layers.Add(new Layer
                {
                    Name = l.Name,
                    Color = ToColor(l.Color, Color.Black),
                    IsDeleted = l.Deleted,
                    RenderMaterialIndex = l.Material == null ? -1 : doc.Materials.Find(l.Material, true)
                });
            foreach (var l in model.Layers ?? new List<LayerEntry>())
                if (l.Parent != null)
                    doc.Layers.FindName(l.Name).ParentLayerId = doc.Layers.FindName(l.Parent).Id;
            if (doc.Layers.Count == 0) doc.Layers.Add(new Layer { Name = "Default" });

            var blocks = model.Blocks ?? new List<BlockEntry>();
            foreach (var b in blocks) doc.InstanceDefinitions.Add(b.Name);
            foreach (var b in blocks)
            {
                var definition = doc.InstanceDefinitions.First(d => d.Name == b.Name);
                foreach (var o in b.Objects ?? new List<ObjectEntry>())
                    definition.Objects.Add(doc.CreateObject(o));
            }
            foreach (var o in (model.Objects ?? new List<ObjectEntry>()).Concat(model.Instances ?? new List<ObjectEntry>()))
                doc.Objects.Add(doc.CreateObject(o));

            ActiveDoc = doc;
            return doc;
        }

        /// <summary>Writes the model to the given file in the stand-in's JSON model format.</summary>
        public bool WriteFile(string path, FileWriteOptions options)
        {
            var model = new ModelFile
            {
                Units = ModelUnitSystem.ToString(),
                Layers = Layers.Select(l => new LayerEntry
                {
                    Name = l.Name,
                    Color = new[] { (int)l.Color.R, l.Color.G, l.Color.B },
                    Parent = Layers.FindId(l.ParentLayerId)?.Name,
                    Material = Materials[l.RenderMaterialIndex]?.Name,
                    Deleted = l.IsDeleted
                }).ToList(),
                Materials = Materials.Select(m => new MaterialEntry
                {
                    Name = m.Name,
                    Diffuse = new[] { (int)m.DiffuseColor.R, m.DiffuseColor.G, m.DiffuseColor.B },
                    Pbr = m.PhysicallyBased == null ? null : new PbrEntry
                    {
                        BaseColor = new[] { m.PhysicallyBased.BaseColor.R, m.PhysicallyBased.BaseColor.G, m.PhysicallyBased.BaseColor.B, m.PhysicallyBased.BaseColor.A },
                        Metallic = m.PhysicallyBased.Metallic,
                        Roughness = m.PhysicallyBased.Roughness,
                        Opacity = m.PhysicallyBased.Opacity
                    },
                    Textures = m.Textures.Select(t => new TextureEntry
                    {
                        Slot = t.TextureType.ToString(),
                        File = t.StoredName ?? t.FileName,
                        Scale = new[] { t.UvwTransform.M00, t.UvwTransform.M11 }
                    }).ToList()
                }).ToList(),
                Objects = Objects.Where(o => !(o is InstanceObject)).Select(ToEntry).ToList(),
                Blocks = InstanceDefinitions.Select(d => new BlockEntry { Name = d.Name, Objects = d.Objects.Select(ToEntry).ToList() }).ToList(),
                Instances = Objects.OfType<InstanceObject>().Select(ToEntry).ToList()
            };
            File.WriteAllText(path, JsonConvert.SerializeObject(model, s_json));
            return true;
        }

        private RhinoObject CreateObject(ObjectEntry o)
        {
            RhinoObject obj;
            if (o.Block != null)
            {
                var instance = new InstanceObject
                {
                    InstanceDefinition = InstanceDefinitions.First(d => d.Name == o.Block),
                    InstanceXform = o.Xform == null ? Transform.Identity : Transform.FromArray(o.Xform)
                };
                instance.Geometry = new InstanceReferenceGeometry(instance);
                obj = instance;
            }
            else
            {
                var mesh = new Mesh();
                mesh.Vertices.AddRange(o.Mesh.Vertices.Select(v => new Point3f(v[0], v[1], v[2])));
                mesh.Normals.AddRange((o.Mesh.Normals ?? new List<float[]>()).Select(n => new Vector3f(n[0], n[1], n[2])));
                mesh.TextureCoordinates.AddRange((o.Mesh.Uvs ?? new List<float[]>()).Select(t => new Point2f(t[0], t[1])));
                mesh.Faces.AddRange(o.Mesh.Faces.Select(f => f.Length == 3 ? new MeshFace(f[0], f[1], f[2]) : new MeshFace(f[0], f[1], f[2], f[3])));
                obj = new RhinoObject { Geometry = mesh };
            }
            if (o.Id != null) obj.Id = Guid.Parse(o.Id);
            obj.Document = this;
            obj.Attributes.Name = o.Name;
            obj.Attributes.LayerIndex = Math.Max(0, o.Layer == null ? 0 : Layers.Find(o.Layer, false));
            obj.Attributes.MaterialIndex = o.Material == null ? -1 : Materials.Find(o.Material, true);
            return obj;
        }

        private ObjectEntry ToEntry(RhinoObject o)
        {
            var entry = new ObjectEntry
            {
                Id = o.Id.ToString(),
                Name = o.Name,
                Layer = Layers[o.Attributes.LayerIndex]?.Name,
                Material = Materials[o.Attributes.MaterialIndex]?.Name
            };
            if (o is InstanceObject instance)
            {
                entry.Block = instance.InstanceDefinition.Name;
                entry.Xform = instance.InstanceXform.ToArray();
            }
            else if (o.Geometry is Mesh mesh)
                entry.Mesh = new MeshEntry
                {
                    Vertices = mesh.Vertices.Select(v => new[] { v.X, v.Y, v.Z }).ToList(),
                    Faces = mesh.Faces.Select(f => f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D }).ToList(),
                    Normals = mesh.Normals.Count == 0 ? null : mesh.Normals.Select(n => new[] { n.X, n.Y, n.Z }).ToList(),
                    Uvs = mesh.TextureCoordinates.Count == 0 ? null : mesh.TextureCoordinates.Select(t => new[] { t.X, t.Y }).ToList()
                };
            return entry;
        }

        private static Color ToColor(int[] rgb, Color fallback) => rgb == null ? fallback : Color.FromArgb(rgb[0], rgb[1], rgb[2]);

        private class ModelFile
        {
            public string Units { get; set; }
            public List<LayerEntry> Layers { get; set; }
            public List<MaterialEntry> Materials { get; set; }
            public List<ObjectEntry> Objects { get; set; }
            public List<BlockEntry> Blocks { get; set; }
            public List<ObjectEntry> Instances { get; set; }
        }

        private class LayerEntry
        {
            public string Name { get; set; }
            public int[] Color { get; set; }
            public string Parent { get; set; }
            public string Material { get; set; }
            public bool Deleted { get; set; }
        }

        private class MaterialEntry
        {
            public string Name { get; set; }
            public int[] Diffuse { get; set; }
            public PbrEntry Pbr { get; set; }
            public List<TextureEntry> Textures { get; set; }
        }

        private class PbrEntry
        {
            public float[] BaseColor { get; set; }
            public double Metallic { get; set; }
            public double Roughness { get; set; } = 0.5;
            public double Opacity { get; set; } = 1.0;
        }

        private class TextureEntry
        {
            public string Slot { get; set; }
            public string File { get; set; }
            public double[] Scale { get; set; }
        }

        private class ObjectEntry
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Layer { get; set; }
            public string Material { get; set; }
            public MeshEntry Mesh { get; set; }
            public string Block { get; set; }
            public double[] Xform { get; set; }
        }

        private class MeshEntry
        {
            public List<float[]> Vertices { get; set; }
            public List<int[]> Faces { get; set; }
            public List<float[]> Normals { get; set; }
            public List<float[]> Uvs { get; set; }
        }

        private class BlockEntry
        {
            public string Name { get; set; }
            public List<ObjectEntry> Objects { get; set; }
        }
    }
}
