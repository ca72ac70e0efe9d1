// Stand-in for RhinoCommon's Rhino.DocObjects: layers, materials, textures, objects and blocks.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum ObjectType { None = 0, Point = 1, Brep = 16, Mesh = 32, InstanceReference = 4096 }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public string Name { get; set; }
    }

    public class RhinoObject
    {
        private bool m_selected;

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; set; } = new ObjectAttributes();
        public string Name => Attributes.Name;
        public virtual ObjectType ObjectType => ObjectType.Mesh;
        public GeometryBase Geometry { get; internal set; }
        public RhinoDoc Document { get; internal set; }

        /// <summary>Copies of the object's meshes, so that callers may change them.</summary>
        public virtual Mesh[] GetMeshes(MeshType meshType) =>
            Geometry is Mesh mesh ? new[] { mesh.DuplicateMesh() } : new Mesh[0];

        public int Select(bool on) { m_selected = on; return 1; }
        public int IsSelected(bool checkSubObjects) => m_selected ? 2 : 0;
        public bool CommitChanges() => true;
    }

    public class InstanceObject : RhinoObject
    {
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public Transform InstanceXform { get; internal set; } = Transform.Identity;
        public InstanceDefinition InstanceDefinition { get; internal set; }
        public override Mesh[] GetMeshes(MeshType meshType) => new Mesh[0];
    }

    /// <summary>A block instance's geometry: its definition's box where the instance places it.</summary>
    internal class InstanceReferenceGeometry : GeometryBase
    {
        private readonly InstanceObject m_instance;
        public InstanceReferenceGeometry(InstanceObject instance) { m_instance = instance; }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var obj in m_instance.InstanceDefinition.GetObjects())
                box.Union(obj.Geometry.GetBoundingBox(accurate).Transformed(m_instance.InstanceXform));
            return box;
        }
    }

    public class InstanceDefinition
    {
        internal readonly List<RhinoObject> Objects = new List<RhinoObject>();
        public int Index { get; internal set; }
        public string Name { get; internal set; }
        public RhinoObject[] GetObjects() => Objects.ToArray();
        public Guid[] GetObjectIds() => Objects.Select(o => o.Id).ToArray();
    }

    public class Layer
    {
        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public int Index { get; internal set; } = -1;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; } = Guid.Empty;
        public int RenderMaterialIndex { get; set; } = -1;
        public bool IsDeleted { get; internal set; }
        public bool CommitChanges() => true;
    }

    public enum TextureType
    {
        None, Bitmap, Bump, Transparency, Emap,
        PBR_BaseColor, PBR_Subsurface, PBR_SubsurfaceScattering, PBR_SubsurfaceScatteringRadius, PBR_Metallic,
        PBR_Specular, PBR_SpecularTint, PBR_Roughness, PBR_Anisotropic, PBR_Anisotropic_Rotation, PBR_Sheen,
        PBR_SheenTint, PBR_Clearcoat, PBR_ClearcoatRoughness, PBR_OpacityIor, PBR_OpacityRoughness, PBR_Emission,
        PBR_AmbientOcclusion, PBR_Displacement, PBR_ClearcoatBump, PBR_Alpha
    }

    public class Texture
    {
        internal double[] AlphaBlend = { 1, 1, 1, 0, 0 };
        internal string StoredName;
        public string FileName { get; set; }
        public TextureType TextureType { get; set; }
        public Transform UvwTransform { get; set; } = Transform.Identity;

        public bool GetAlphaBlendValues(out double constant, out double a0, out double a1, out double a2, out double a3)
        {
            constant = AlphaBlend[0]; a0 = AlphaBlend[1]; a1 = AlphaBlend[2]; a2 = AlphaBlend[3]; a3 = AlphaBlend[4];
            return true;
        }
    }

    public class PhysicallyBasedMaterial
    {
        public Color4f BaseColor { get; set; } = new Color4f(1, 1, 1, 1);
        public Color4f Emission { get; set; } = new Color4f(0, 0, 0, 1);
        public Color4f SubsurfaceScatteringColor { get; set; } = new Color4f(1, 1, 1, 1);
        public double Clearcoat { get; set; }
        public double ClearcoatRoughness { get; set; }
        public double Metallic { get; set; }
        public double Opacity { get; set; } = 1.0;
        public double OpacityIOR { get; set; } = 1.5;
        public double OpacityRoughness { get; set; }
        public double ReflectiveIOR { get; set; } = 1.5;
        public double Roughness { get; set; } = 0.5;
        public double Sheen { get; set; }
        public double SheenTint { get; set; }
        public double Specular { get; set; } = 0.5;
        public double SpecularTint { get; set; }
        public double Subsurface { get; set; }
        public double SubsurfaceScatteringRadius { get; set; }
    }

    public class Material
    {
        internal readonly List<Texture> Textures = new List<Texture>();

        public string Name { get; set; }
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public int MaterialIndex => Index;
        public bool IsDeleted { get; internal set; }
        public Color DiffuseColor { get; set; } = Color.White;
        public Color EmissionColor { get; set; } = Color.Black;
        public Color ReflectionColor { get; set; } = Color.White;
        public Color SpecularColor { get; set; } = Color.White;
        public Color TransparentColor { get; set; } = Color.White;
        public Color PreviewColor => DiffuseColor;
        public bool AlphaTransparency { get; set; }
        public bool FresnelReflections { get; set; }
        public double FresnelIndexOfRefraction { get; set; } = 1.56;
        public double IndexOfRefraction { get; set; } = 1.0;
        public double ReflectionGlossiness { get; set; }
        public double RefractionGlossiness { get; set; }
        public double Reflectivity { get; set; }
        public double Shine { get; set; }
        public double Transparency { get; set; }
        public bool HasUserData => false;
        public int UserStringCount => 0;
        public PhysicallyBasedMaterial PhysicallyBased { get; private set; }
        public bool IsPhysicallyBased => PhysicallyBased != null;

        /// <summary>Gives the material PBR values that start from its diffuse colour.</summary>
        public void ToPhysicallyBased()
        {
            if (PhysicallyBased == null)
                PhysicallyBased = new PhysicallyBasedMaterial { BaseColor = new Color4f(DiffuseColor), Opacity = 1.0 - Transparency };
        }

        public Texture GetTexture(TextureType which) => Textures.FirstOrDefault(t => t.TextureType == which);
        public Texture[] GetTextures() => Textures.ToArray();
    }
}
