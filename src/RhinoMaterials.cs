/*
 * Gathers material data for an export. ProcessRhinoMaterials first calls CreateMaterialsForLayers
 * so that every non-deleted layer has a material of the same name in the given document. It then
 * reads that document's material table, keyed by name. For each material it builds an
 * SFMaterial holding PBR values (or defaults), UVW texture scales and texture file paths, plus a
 * parallel dictionary of the same values as strings. It then resolves each texture file, trying
 * the stored path, then the model file's folder, then that folder's subfolders. Found paths and
 * missing names go into projectDetails and a missing_textures.txt in the export directory, and the
 * settings and details are stored on the instance last.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace SpacePortRhino7
{
    /// <summary>
    /// Holds the results of the last ProcessRhinoMaterials call; mySFMaterials is the only state
    /// filled before that call, and it accumulates across calls.
    /// </summary>
    public class RhinoMaterials
    {

        // add exportSettings and projectDetails to each materials
        public ProjectDetails myProjectDetails { get; set; }
        /// <summary>
        /// Assigned only at the end of ProcessRhinoMaterials, after the missing-texture file has
        /// been written; an exception earlier in that method leaves it unchanged.
        /// </summary>
        public ExportSettings myExportSettings { get; set; }
        /// <summary>
        /// One entry is appended per uniquely named material on every ProcessRhinoMaterials call;
        /// nothing in this class removes entries, so repeated calls on one instance keep adding to
        /// it.
        /// </summary>
        public List<SFMaterial> mySFMaterials { get; set; }

        /// <summary>
        /// Only the material list is created here; myProjectDetails and myExportSettings stay null
        /// until ProcessRhinoMaterials completes.
        /// </summary>
        public RhinoMaterials()
        {

            // Starting with an empty list lets ProcessRhinoMaterials append without a null check.
            mySFMaterials = new List<SFMaterial>();
        }

        // Adjusted to accept a RhinoDoc parameter
        public void ProcessRhinoMaterials(RhinoDoc doc, Label status_label, ProjectDetails projectDetails, ExportSettings exportSettings)
        {

            // Helper method within ProcessRhinoMaterials to encapsulate bitmap opacity
            string GetBitmapOpacity(Texture texture)
            {
                // An absent texture slot yields the same fixed string FormatAlphaBlendValues
                // returns, so both helpers agree on the empty case.
                if (texture == null)
                    return "1,1,1,0,0"; // Default value if no texture is found

                double p, t, x, y, z;
                // GetAlphaBlendValues fills five out values, which are joined with commas in call
                // order; the numbers use the current culture's formatting.
                texture.GetAlphaBlendValues(out p, out t, out x, out y, out z);
                return $"{p},{t},{x},{y},{z}";
            }


            // Resolved texture paths in the order they are first found; each Add below is guarded
            // by Contains, which keeps the list free of repeats.
            List<string> myTextures = new List<string>();

            // Holds both raw file names and explanatory messages, so identical messages, such as
            // the one for an empty FileName, collapse into one entry.
            HashSet<string> MyMissingTextures = new HashSet<string>();   // We use a HashSet here to avoid duplicates

            // Keyed by material name, so when two materials share a name only the first met in the
            // table is exported, and materials with a null name are skipped entirely.
            var myMaterialsContainer = new Dictionary<string, Material>();   // enumerable materials

            // Populate materials for all layers
            CreateMaterialsForLayers(doc);

            // Collecting materials from the given document's material table
            foreach (Material material in doc.Materials)

            {
                // The material table can enumerate null slots, which are skipped here.
                if (material != null)
                {
                    string materialName = material.Name;
                    // ContainsKey enforces the first-wins rule; Dictionary.Add would throw on a
                    // repeated name without it.
                    if (materialName != null && !myMaterialsContainer.ContainsKey(materialName))
                    {
                        myMaterialsContainer.Add(materialName, material);
                    }
                }
            }

            // Built in step with mySFMaterials: the n-th dictionary added in a call describes the
            // n-th SFMaterial added in the same call.
            var myMaterialProperties = new List<Dictionary<string, string>>();


            // Each pass produces one SFMaterial, one string dictionary and the texture file
            // lookups for that material.
            foreach (KeyValuePair<string, Material> materialEntry in myMaterialsContainer)

            {

                SFMaterial mySFMaterial = new SFMaterial();


                Material material = materialEntry.Value;

                // The sanitized name is used for both the SFMaterial and the dictionary's "Name"
                // entry, while the container key above keeps the raw name.
                mySFMaterial.Name = IOHandling.sanitizeString(material.Name);

                // The color falls back to opaque white (1,1,1,1) only when PhysicallyBased is
                // null; the ?. makes the nullable value null in that case alone.
                mySFMaterial.PbrBaseColor = material.PhysicallyBased?.BaseColor != null ? material.PhysicallyBased.BaseColor : new Rhino.Display.Color4f(1, 1, 1, 1);
                mySFMaterial.PbrEmission = material.PhysicallyBased?.Emission != null ? material.PhysicallyBased.Emission : new Rhino.Display.Color4f(1, 1, 1, 1);
                mySFMaterial.PbrSubsurfaceScatteringColor = material.PhysicallyBased?.SubsurfaceScatteringColor != null ? material.PhysicallyBased.SubsurfaceScatteringColor : new Rhino.Display.Color4f(1, 1, 1, 1);

                // Scalar PBR values fall back to 0 when PhysicallyBased is null, except opacity
                // (1.0) and roughness (0.5).
                mySFMaterial.PbrClearcoat = material.PhysicallyBased?.Clearcoat ?? 0.0;
                mySFMaterial.PbrClearcoatRoughness = material.PhysicallyBased?.ClearcoatRoughness ?? 0.0;
                mySFMaterial.PbrMetallic = material.PhysicallyBased?.Metallic ?? 0.0;
                mySFMaterial.PbrOpacity = material.PhysicallyBased?.Opacity ?? 1.0;
                mySFMaterial.PbrOpacityIOR = material.PhysicallyBased?.OpacityIOR ?? 0.0;
                mySFMaterial.PbrOpacityRoughness = material.PhysicallyBased?.OpacityRoughness ?? 0.0;
                mySFMaterial.PbrReflectiveIOR = material.PhysicallyBased?.ReflectiveIOR ?? 0.0;
                // The 0.5 fallback matches the roughness CreateMaterialsForLayers gives to the
                // materials it creates.
                mySFMaterial.PbrRoughness = material.PhysicallyBased?.Roughness ?? 0.5;
                mySFMaterial.PbrSheen = material.PhysicallyBased?.Sheen ?? 0.0;
                mySFMaterial.PbrSheenTint = material.PhysicallyBased?.SheenTint ?? 0.0;
                mySFMaterial.PbrSpecular = material.PhysicallyBased?.Specular ?? 0.0;
                mySFMaterial.PbrSpecularTint = material.PhysicallyBased?.SpecularTint ?? 0.0;
                mySFMaterial.PbrSubsurface = material.PhysicallyBased?.Subsurface ?? 0.0;
                mySFMaterial.PbrSubsurfaceScatteringRadius = material.PhysicallyBased?.SubsurfaceScatteringRadius ?? 0.0;

                // Processing texture scales
                var pbrBaseTexture = material.GetTexture(TextureType.PBR_BaseColor);
                // GetUvwScale returns (1,1,1) for an empty slot, so every scale array below always
                // has three entries; for example, a material with no PBR base color texture gets
                // [1, 1, 1].
                Vector3d pbrBaseColorScale = GetUvwScale(pbrBaseTexture);
                // The array order is X, Y, Z, taken from the diagonal of the texture's UVW
                // transform.
                mySFMaterial.pbrBaseColorTextureScale = [pbrBaseColorScale.X, pbrBaseColorScale.Y, pbrBaseColorScale.Z];

                var bitmapTexture = material.GetTexture(TextureType.Bitmap);
                Vector3d bitmapScale = GetUvwScale(bitmapTexture);
                mySFMaterial.bitmapTextureScale = [bitmapScale.X, bitmapScale.Y, bitmapScale.Z];

                var bumpTexture = material.GetTexture(TextureType.Bump);
                Vector3d bumpScale = GetUvwScale(bumpTexture);
                mySFMaterial.bumpTextureScale = [bumpScale.X, bumpScale.Y, bumpScale.Z];

                // This reads the Transparency slot, the same slot as the next block, so the
                // opacity and transparency scales and paths always hold identical values.
                var opacityTexture = material.GetTexture(TextureType.Transparency);
                Vector3d opacityScale = GetUvwScale(opacityTexture);
                mySFMaterial.opacityTextureScale = [opacityScale.X, opacityScale.Y, opacityScale.Z];

                var transparencyTexture = material.GetTexture(TextureType.Transparency);
                Vector3d transparencyScale = GetUvwScale(transparencyTexture);
                mySFMaterial.transparencyTextureScale = [transparencyScale.X, transparencyScale.Y, transparencyScale.Z];

                var pbrSubsurfaceTexture = material.GetTexture(TextureType.PBR_Subsurface);
                Vector3d pbrSubsurfaceScale = GetUvwScale(pbrSubsurfaceTexture);
                mySFMaterial.pbrSubsurfaceTextureScale = [pbrSubsurfaceScale.X, pbrSubsurfaceScale.Y, pbrSubsurfaceScale.Z];

                var pbrSubsurfaceScatteringTexture = material.GetTexture(TextureType.PBR_SubsurfaceScattering);
                Vector3d pbrSubsurfaceScatteringScale = GetUvwScale(pbrSubsurfaceScatteringTexture);
                mySFMaterial.pbrSubsurfaceScatteringTextureScale = [pbrSubsurfaceScatteringScale.X, pbrSubsurfaceScatteringScale.Y, pbrSubsurfaceScatteringScale.Z];

                var pbrSubsurfaceScatteringRadiusTexture = material.GetTexture(TextureType.PBR_SubsurfaceScatteringRadius);
                Vector3d pbrSubsurfaceScatteringRadiusScale = GetUvwScale(pbrSubsurfaceScatteringRadiusTexture);
                mySFMaterial.pbrSubsurfaceScatteringRadiusTextureScale = [pbrSubsurfaceScatteringRadiusScale.X, pbrSubsurfaceScatteringRadiusScale.Y, pbrSubsurfaceScatteringRadiusScale.Z];

                var pbrMetallicTexture = material.GetTexture(TextureType.PBR_Metallic);
                Vector3d pbrMetallicScale = GetUvwScale(pbrMetallicTexture);
                mySFMaterial.pbrMetallicTextureScale = [pbrMetallicScale.X, pbrMetallicScale.Y, pbrMetallicScale.Z];

                var pbrSpecularTexture = material.GetTexture(TextureType.PBR_Specular);
                Vector3d pbrSpecularScale = GetUvwScale(pbrSpecularTexture);
                mySFMaterial.pbrSpecularTextureScale = [pbrSpecularScale.X, pbrSpecularScale.Y, pbrSpecularScale.Z];

                var pbrspecularTintTexture = material.GetTexture(TextureType.PBR_SpecularTint);
                Vector3d pbrSpecularTintScale = GetUvwScale(pbrspecularTintTexture);
                mySFMaterial.pbrSpecularTintTextureScale = [pbrSpecularTintScale.X, pbrSpecularTintScale.Y, pbrSpecularTintScale.Z];

                var pbrRoughnessTexture = material.GetTexture(TextureType.PBR_Roughness);
                Vector3d pbrRoughnessScale = GetUvwScale(pbrRoughnessTexture);
                mySFMaterial.pbrRoughnessTextureScale = [pbrRoughnessScale.X, pbrRoughnessScale.Y, pbrRoughnessScale.Z];

                var pbrAnisotropicTexture = material.GetTexture(TextureType.PBR_Anisotropic);
                Vector3d pbrAnisotropicScale = GetUvwScale(pbrAnisotropicTexture);
                mySFMaterial.pbrAnisotropicTextureScale = [pbrAnisotropicScale.X, pbrAnisotropicScale.Y, pbrAnisotropicScale.Z];

                var pbrAnisotropicRotationTexture = material.GetTexture(TextureType.PBR_Anisotropic_Rotation);
                Vector3d pbrAnisotropicRotationScale = GetUvwScale(pbrAnisotropicRotationTexture);
                mySFMaterial.pbrAnisotropicRotationTextureScale = [pbrAnisotropicRotationScale.X, pbrAnisotropicRotationScale.Y, pbrAnisotropicRotationScale.Z];

                var pbrSheenTexture = material.GetTexture(TextureType.PBR_Sheen);
                Vector3d pbrSheenScale = GetUvwScale(pbrSheenTexture);
                mySFMaterial.pbrSheenTextureScale = [pbrSheenScale.X, pbrSheenScale.Y, pbrSheenScale.Z];

                var pbrsheenTintTexture = material.GetTexture(TextureType.PBR_SheenTint);
                Vector3d pbrSheenTintScale = GetUvwScale(pbrsheenTintTexture);
                mySFMaterial.pbrSheenTintTextureScale = [pbrSheenTintScale.X, pbrSheenTintScale.Y, pbrSheenTintScale.Z];

                var pbrClearcoatTexture = material.GetTexture(TextureType.PBR_Clearcoat);
                Vector3d pbrClearcoatScale = GetUvwScale(pbrClearcoatTexture);
                mySFMaterial.pbrClearcoatTextureScale = [pbrClearcoatScale.X, pbrClearcoatScale.Y, pbrClearcoatScale.Z];

                var pbrclearcoatRoughnessTexture = material.GetTexture(TextureType.PBR_ClearcoatRoughness);
                Vector3d pbrClearcoatRoughnessScale = GetUvwScale(pbrclearcoatRoughnessTexture);
                mySFMaterial.pbrClearcoatRoughnessTextureScale = [pbrClearcoatRoughnessScale.X, pbrClearcoatRoughnessScale.Y, pbrClearcoatRoughnessScale.Z];

                var pbrOpacityIorTexture = material.GetTexture(TextureType.PBR_OpacityIor);
                Vector3d pbrOpacityIorScale = GetUvwScale(pbrOpacityIorTexture);
                mySFMaterial.pbrOpacityIorTextureScale = [pbrOpacityIorScale.X, pbrOpacityIorScale.Y, pbrOpacityIorScale.Z];

                var pbropacityRoughnessTexture = material.GetTexture(TextureType.PBR_OpacityRoughness);
                Vector3d pbrOpacityRoughnessScale = GetUvwScale(pbropacityRoughnessTexture);
                mySFMaterial.pbrOpacityRoughnessTextureScale = [pbrOpacityRoughnessScale.X, pbrOpacityRoughnessScale.Y, pbrOpacityRoughnessScale.Z];

                var pbrEmissionTexture = material.GetTexture(TextureType.PBR_Emission);
                Vector3d pbrEmissionScale = GetUvwScale(pbrEmissionTexture);
                mySFMaterial.pbrEmissionTextureScale = [pbrEmissionScale.X, pbrEmissionScale.Y, pbrEmissionScale.Z];

                var pbrAmbientOcclusionTexture = material.GetTexture(TextureType.PBR_AmbientOcclusion);
                Vector3d pbrAmbientOcclusionScale = GetUvwScale(pbrAmbientOcclusionTexture);
                mySFMaterial.pbrAmbientOcclusionTextureScale = [pbrAmbientOcclusionScale.X, pbrAmbientOcclusionScale.Y, pbrAmbientOcclusionScale.Z];

                var pbrDisplacementTexture = material.GetTexture(TextureType.PBR_Displacement);
                Vector3d pbrDisplacementScale = GetUvwScale(pbrDisplacementTexture);
                mySFMaterial.pbrDisplacementTextureScale = [pbrDisplacementScale.X, pbrDisplacementScale.Y, pbrDisplacementScale.Z];

                var pbrClearcoatBumpTexture = material.GetTexture(TextureType.PBR_ClearcoatBump);
                Vector3d pbrClearcoatBumpScale = GetUvwScale(pbrClearcoatBumpTexture);
                mySFMaterial.pbrClearcoatBumpTextureScale = [pbrClearcoatBumpScale.X, pbrClearcoatBumpScale.Y, pbrClearcoatBumpScale.Z];

                var pbrAlphaTexture = material.GetTexture(TextureType.PBR_Alpha);
                Vector3d pbrAlphaScale = GetUvwScale(pbrAlphaTexture);
                mySFMaterial.pbrAlphaTextureScale = [pbrAlphaScale.X, pbrAlphaScale.Y, pbrAlphaScale.Z];

                // Bitmap Opacity
                string bitmapOpacity = GetBitmapOpacity(bitmapTexture);

                // Additional Texture Data / path
                mySFMaterial.PbrBaseColorTexturePath = pbrBaseTexture?.FileName;
                // Each path is null when its slot is empty, because ?. short-circuits on a null
                // texture; these nulls pass unchanged into the dictionary below.
                mySFMaterial.BitmapTexturePath = bitmapTexture?.FileName;
                mySFMaterial.BumpTexturePath = bumpTexture?.FileName;
                mySFMaterial.OpacityTexturePath = opacityTexture?.FileName;
                mySFMaterial.TransparencyTexturePath = transparencyTexture?.FileName;
                mySFMaterial.PbrSubsurfaceTexturePath = pbrSubsurfaceTexture?.FileName;
                mySFMaterial.PbrSubsurfaceScatteringTexturePath = pbrSubsurfaceScatteringTexture?.FileName;
                mySFMaterial.PbrSubsurfaceScatteringRadiusTexturePath = pbrSubsurfaceScatteringRadiusTexture?.FileName;
                mySFMaterial.PbrMetallicTexturePath = pbrMetallicTexture?.FileName;
                mySFMaterial.PbrSpecularTexturePath = pbrSpecularTexture?.FileName;
                mySFMaterial.PbrSpecularTintTexturePath = pbrspecularTintTexture?.FileName;
                mySFMaterial.PbrRoughnessTexturePath = pbrRoughnessTexture?.FileName;
                mySFMaterial.PbrAnisotropicTexturePath = pbrAnisotropicTexture?.FileName;
                mySFMaterial.PbrAnisotropicRotationTexturePath = pbrAnisotropicRotationTexture?.FileName;
                mySFMaterial.PbrSheenTexturePath = pbrSheenTexture?.FileName;
                mySFMaterial.PbrSheenTintTexturePath = pbrsheenTintTexture?.FileName;
                mySFMaterial.PbrClearcoatTexturePath = pbrClearcoatTexture?.FileName;
                mySFMaterial.PbrClearcoatRoughnessTexturePath = pbrclearcoatRoughnessTexture?.FileName;
                mySFMaterial.PbrOpacityIorTexturePath = pbrOpacityIorTexture?.FileName;
                mySFMaterial.PbrOpacityRoughnessTexturePath = pbropacityRoughnessTexture?.FileName;
                mySFMaterial.PbrEmissionTexturePath = pbrEmissionTexture?.FileName;
                mySFMaterial.PbrAmbientOcclusionTexturePath = pbrAmbientOcclusionTexture?.FileName;
                mySFMaterial.PbrDisplacementTexturePath = pbrDisplacementTexture?.FileName;
                mySFMaterial.PbrClearcoatBumpTexturePath = pbrClearcoatBumpTexture?.FileName;
                mySFMaterial.PbrAlphaTexturePath = pbrAlphaTexture?.FileName;

                // Additional Scene Name Material Data
                var materialData = new Dictionary<string, string>
                {
                    { "AlphaTransparency", material.AlphaTransparency.ToString() },
                    { "DiffuseColor", FormatSystemColorToString(material.DiffuseColor) },
                    { "EmissionColor", FormatSystemColorToString(material.EmissionColor) },
                    { "FIOR", material.FresnelIndexOfRefraction.ToString() },
                    { "HasFresnel", material.FresnelReflections.ToString() },
                    { "HasUserData", material.HasUserData.ToString() },
                    { "ID", material.Id.ToString() },
                    { "Index", material.Index.ToString() },
                    { "IOR", material.IndexOfRefraction.ToString() },
                    { "IsPhysicallyBased", material.IsPhysicallyBased.ToString() },
                    { "MaterialIndex", material.MaterialIndex.ToString() },
                    { "Name", mySFMaterial.Name },
                    { "PreviewColor", material.PreviewColor.ToString() },
                    { "ReflectionColor", material.ReflectionColor.ToString() },
                    { "ReflectionGlossiness", material.ReflectionGlossiness.ToString() },
                    { "Reflectivity", material.Reflectivity.ToString() },
                    { "RefractionGlossiness", material.RefractionGlossiness.ToString() },
                    { "Shine", material.Shine.ToString() },
                    { "SpecularColor", material.SpecularColor.ToString() },
                    { "Transparency", material.Transparency.ToString() },
                    { "TransparentColor", material.TransparentColor.ToString() },
                    { "UserStringCount", material.UserStringCount.ToString() },
                    { "PbrBasecolorTexture", mySFMaterial.PbrBaseColorTexturePath },
                    { "BitmapTexture", mySFMaterial.BitmapTexturePath },
                    { "BumpTexture", mySFMaterial.BumpTexturePath },
                    { "OpacityTexture", mySFMaterial.OpacityTexturePath },
                    { "TransparencyTexture", mySFMaterial.TransparencyTexturePath },
                    { "PbrSubsurfaceTexture", mySFMaterial.PbrSubsurfaceTexturePath },
                    { "PbrSubsusubstancescatteringTexture", mySFMaterial.PbrSubsurfaceScatteringTexturePath },
                    { "PbrSubsusubstancescatteringradiusTexture", mySFMaterial.PbrSubsurfaceScatteringRadiusTexturePath },
                    { "PbrMetallicTexture", mySFMaterial.PbrMetallicTexturePath },
                    { "PbrSpecularTexture", mySFMaterial.PbrSpecularTexturePath },
                    { "PbrSpeculartintTexture", mySFMaterial.PbrSpecularTintTexturePath },
                    { "PbrRoughnessTexture", mySFMaterial.PbrRoughnessTexturePath },
                    { "PbrAnisotropicTexture", mySFMaterial.PbrAnisotropicTexturePath },
                    { "PbrAnisotropicRotationTexture", mySFMaterial.PbrAnisotropicRotationTexturePath },
                    { "PbrSheenTexture", mySFMaterial.PbrSheenTexturePath },
                    { "PbrSheentintTexture", mySFMaterial.PbrSheenTintTexturePath },
                    { "PbrClearcoatTexture", mySFMaterial.PbrClearcoatTexturePath },
                    { "PbrClearcoatroughnessTexture", mySFMaterial.PbrClearcoatRoughnessTexturePath },
                    { "PbrOpacityiorTexture", mySFMaterial.PbrOpacityIorTexturePath },
                    { "PbrOpacityroughnessTexture", mySFMaterial.PbrOpacityRoughnessTexturePath },
                    { "PbrEmissionTexture", mySFMaterial.PbrEmissionTexturePath },
                    { "PbrAmbientocclusionTexture", mySFMaterial.PbrAmbientOcclusionTexturePath },
                    { "PbrDisplacementTexture", mySFMaterial.PbrDisplacementTexturePath },
                    { "PbrClearcoatbumpTexture", mySFMaterial.PbrClearcoatBumpTexturePath },
                    { "PbrAlphaTexture", mySFMaterial.PbrAlphaTexturePath },
                    { "PbrBasecolor", Format4FColorToString(mySFMaterial.PbrBaseColor) },
                    { "PbrClearcoat", mySFMaterial.PbrClearcoat.ToString() },
                    { "PbrClearcoatRoughness", mySFMaterial.PbrClearcoatRoughness.ToString() },
                    { "PbrEmission", Format4FColorToString(mySFMaterial.PbrEmission) },
                    { "PbrMetallic", mySFMaterial.PbrMetallic.ToString() },
                    { "PbrOpacity", mySFMaterial.PbrOpacity.ToString() },
                    { "PbrOpacityIor", mySFMaterial.PbrOpacityIOR.ToString() },
                    { "PbrOpacityRoughness", mySFMaterial.PbrOpacityRoughness.ToString() },
                    { "PbrReflectiveIor", mySFMaterial.PbrReflectiveIOR.ToString() },
                    { "PbrRoughness", mySFMaterial.PbrRoughness.ToString() },
                    { "PbrSheen", mySFMaterial.PbrSheen.ToString() },
                    { "PbrSheenTint", mySFMaterial.PbrSheenTint.ToString() },
                    { "PbrSpecular", mySFMaterial.PbrSpecular.ToString() },
                    { "PbrSpecularTint", mySFMaterial.PbrSpecularTint.ToString() },
                    { "PbrSubsurface", mySFMaterial.PbrSubsurface.ToString() },
                    { "PbrSubsurfaceScatteringColor", Format4FColorToString(mySFMaterial.PbrSubsurfaceScatteringColor) },
                    { "PbrSubsurfaceScatteringRadius", mySFMaterial.PbrSubsurfaceScatteringRadius.ToString() },
                    { "BitmapOpacity", bitmapOpacity },
                    { "PbrBasecolorTextureScale", pbrBaseColorScale.ToString() },
                    { "BitmapTextureScale", bitmapScale.ToString() },
                    { "BumpTextureScale", bumpScale.ToString() },
                    { "OpacityTextureScale", opacityScale.ToString() },
                    { "TransparencyTextureScale", transparencyScale.ToString() },
                    { "PbrSubsurfaceTextureScale", pbrSubsurfaceScale.ToString() },
                    { "PbrSubsurfaceScatteringTextureScale", pbrSubsurfaceScatteringScale.ToString() },
                    { "PbrSubsurfaceScatteringRadiusTextureScale", pbrSubsurfaceScatteringRadiusScale.ToString() },
                    { "PbrMetallicTextureScale", pbrMetallicScale.ToString() },
                    { "PbrSpecularTextureScale", pbrSpecularScale.ToString() },
                    { "PbrSpeculartintTextureScale", pbrSpecularTintScale.ToString() },
                    { "PbrRoughnessTextureScale", pbrRoughnessScale.ToString() },
                    { "PbrAnisotropicTextureScale", pbrAnisotropicScale.ToString() },
                    { "PbrAnisotropicRotationTextureScale", pbrAnisotropicRotationScale.ToString() },
                    { "PbrSheenTextureScale", pbrSheenScale.ToString() },
                    { "PbrSheentintTextureScale", pbrSheenTintScale.ToString() },
                    { "PbrClearcoatTextureScale", pbrClearcoatScale.ToString() },
                    { "PbrClearcoatroughnessTextureScale", pbrClearcoatRoughnessScale.ToString() },
                    { "PbrOpacityiorTextureScale", pbrOpacityIorScale.ToString() },
                    { "PbrOpacityroughnessTextureScale", pbrOpacityRoughnessScale.ToString() },
                    { "PbrEmissionTextureScale", pbrEmissionScale.ToString() },
                    { "PbrAmbientocclusionTextureScale", pbrAmbientOcclusionScale.ToString() },
                    { "PbrDisplacementTextureScale", pbrDisplacementScale.ToString() },
                    { "PbrClearcoatbumpTextureScale", pbrClearcoatBumpScale.ToString() },
                    { "PbrAlphaTextureScale", pbrAlphaScale.ToString() }

                };

                // The dictionary holds the same data as strings, built with a collection
                // initializer that calls Add, so listing any key twice would throw
                // ArgumentException at run time. Color4f values go through Format4FColorToString
                // (sRGB, 0–255), diffuse and emission colors through FormatSystemColorToString,
                // and the other colors through their own ToString. Numbers and Vector3d scales use
                // current-culture ToString, and texture path values may be null.
                myMaterialProperties.Add(materialData);

                // Adding after the dictionary keeps the two lists aligned within this call.
                mySFMaterials.Add(mySFMaterial);

                // Find the directory of the Rhino file
                string rhinoFileDirectory = Path.GetDirectoryName(doc.Path);

                // GetTextures returns every texture on the material, including those already read
                // by slot above, so a file used in several slots is looked up once per slot;
                // Contains and the HashSet keep the results unique.
                foreach (Texture texture in material.GetTextures())

                {
                    // Reset for each texture, so a path resolved for one texture never carries
                    // over to the next.
                    string filePath = null; // Initialize filePath variable

                    // Check if the FileName is not null to avoid unnecessary error messages
                    if (string.IsNullOrEmpty(texture.FileName))
                    {
                        // The fixed message means all nameless textures, across all materials,
                        // show up as one line in the missing list.
                        MyMissingTextures.Add("Unknown texture because FileName is null or empty.");
                        continue; // Move to the next texture if the current one doesn't have a valid file name
                    }

                    // First, try directly the provided path
                    filePath = texture.FileName;

                    // If the file doesn't exist at the given path, try constructing a path relative to the Rhino file's directory
                    if (!File.Exists(filePath))
                    {
                        // Resolution order is: the stored path, then the bare file name in the
                        // model file's folder, then a recursive search below that folder. For
                        // example, a missing C:\old\wood.jpg with the model in D:\proj tries
                        // D:\proj\wood.jpg, then any D:\proj\...\wood.jpg. When the model's folder
                        // is null or empty, as for a document with no path, only the stored path
                        // is tried.
                        if (!string.IsNullOrEmpty(rhinoFileDirectory))
                        {
                            // Construct a path using the Rhino file's directory and the texture's FileName
                            string rhinoRelativePath = Path.Combine(rhinoFileDirectory, Path.GetFileName(texture.FileName));

                            // Only the file name part of the stored path is kept, so a folder
                            // structure recorded in FileName is not reproduced under the model's
                            // folder.
                            if (File.Exists(rhinoRelativePath))
                            {
                                // If found, update filePath to this location
                                filePath = rhinoRelativePath;

                                if (!myTextures.Contains(filePath))
                                {
                                    myTextures.Add(filePath);
                                }
                            }
                            else
                            {
                                // If still not found, try searching for the file in subdirectories of the Rhino file's directory
                                string[] foundFiles = Directory.GetFiles(rhinoFileDirectory, Path.GetFileName(texture.FileName), SearchOption.AllDirectories);
                                // Directory.GetFiles returns matches in file system order, so when
                                // several subfolders hold the same file name, which one is used is
                                // not fixed. An unreadable subfolder makes GetFiles throw, which
                                // ends the whole call before projectDetails is updated.
                                if (foundFiles.Length > 0)
                                {
                                    // If found in any subdirectory, use the first match
                                    filePath = foundFiles[0];
                                    // The same resolved file can be reached through different
                                    // materials, so the Contains guard is needed here as well.
                                    if (!myTextures.Contains(filePath))
                                    {
                                        myTextures.Add(filePath);
                                    }
                                }
                                else
                                {
                                    // Log missing texture if not found anywhere
                                    MyMissingTextures.Add(texture.FileName);
                                }
                            }
                        }
                        else
                        {
                            // Log missing texture for incomplete path resolution
                            MyMissingTextures.Add($"Failed to find {texture.FileName} because rhinoFileDirectory is null or empty.");
                        }
                    }
                    else
                    {
                        // If the file exists at the provided or Rhino directory path, add it to myFiles if not already present
                        if (!myTextures.Contains(filePath))
                        {
                            // Reached when the stored path exists as given; the path is kept
                            // exactly as stored, not normalized, so two spellings of one file can
                            // both appear.
                            myTextures.Add(filePath);
                        }
                    }
                }
            }
            // These assignments replace, rather than extend, whatever lists projectDetails held
            // before.
            projectDetails.Textures = myTextures;
            projectDetails.MaterialProperties = myMaterialProperties;

            // Convert the HashSet of missing textures to a List
            projectDetails.MissingTextures = MyMissingTextures.ToList();
            // ToList never returns null, so this branch always runs, and the file is created even
            // when nothing is missing; it is then empty.
            if (projectDetails.MissingTextures != null)
            {
                // StreamWriter overwrites any existing file of this name and throws if SfDirectory
                // does not exist.
                using (StreamWriter writer = new StreamWriter(Path.Combine(exportSettings.SfDirectory, "missing_textures.txt")))
                {
                    // Lines come out in HashSet enumeration order, which is not guaranteed to
                    // match the order in which textures were checked.
                    foreach (var line in projectDetails.MissingTextures)
                    {
                        writer.WriteLine(line);
                    }
                }
            }

            // Storing the inputs only now means the properties reflect the last call that reached
            // this point.
            myExportSettings = exportSettings;
            myProjectDetails = projectDetails;


        }
        /// <summary>
        /// Gives each non-deleted layer a PBR material named after the layer, unless a material
        /// with exactly that name already exists; existing materials are never changed. Because the
        /// lookup is by name, two layers sharing a name get a single material, and the new
        /// materials are not assigned to the layers or to any objects. This must run before
        /// ProcessRhinoMaterials reads the material table so that the new materials are included.
        /// </summary>
        private void CreateMaterialsForLayers(RhinoDoc doc)
        {
            foreach (var layer in doc.Layers)
            {
                // Deleted layers remain in the layer table, so this check is what keeps them from
                // producing materials.
                if (!layer.IsDeleted)
                {
                    // Check if a material with the same name as the layer exists
                    if (doc.Materials.Find(layer.Name, exact: true) == -1)
                    {
                        // Create a new material
                        Material newMaterial = new Material();
                        // The name must match the layer exactly, since the exact Find above is
                        // what prevents a second material on a later run.
                        newMaterial.Name = layer.Name;
                        // The diffuse color is set before ToPhysicallyBased so the conversion
                        // starts from the layer color; BaseColor is then set explicitly to the
                        // same color.
                        newMaterial.DiffuseColor = layer.Color;

                        // Convert to PBR
                        newMaterial.ToPhysicallyBased();



                        // Set PBR properties
                        newMaterial.PhysicallyBased.BaseColor = new Rhino.Display.Color4f(layer.Color);
                        // Roughness 0.5 and metallic 0 match the fallbacks ProcessRhinoMaterials
                        // uses when a material has no PBR data.
                        newMaterial.PhysicallyBased.Roughness = 0.5;
                        newMaterial.PhysicallyBased.Metallic = 0.0;

                        // Add the new material to the document's material table
                        doc.Materials.Add(newMaterial);
                    }
                }
            }
        }
        /// <summary>
        /// Each channel is multiplied by 255 and truncated, so 0.5 becomes 127 and 1.0 becomes 255;
        /// channels are expected to lie in 0–1, and values outside that range do not map to
        /// meaningful bytes.
        /// </summary>
        private static Eto.Drawing.Color ConvertColor4fToEtoColor(Rhino.Display.Color4f color4f)
        {
            // Convert each component from 0-1 range to 0-255 byte range
            byte r = (byte)(color4f.R * 255);
            byte g = (byte)(color4f.G * 255);
            byte b = (byte)(color4f.B * 255);
            byte a = (byte)(color4f.A * 255);

            // Create and return an Eto.Drawing.Color
            return new Eto.Drawing.Color(r, g, b, a);
        }
        /// <summary>
        /// The result holds whole numbers in 0–255 stored as floats, not values in 0–1; for
        /// example, a channel of 0.5 gives 127f after truncation through byte.
        /// </summary>
        private static float[] ConvertColor4fToFloat(Rhino.Display.Color4f color4f)
        {
            // Convert each component from 0-1 range to 0-255 byte range
            byte r = (byte)(color4f.R * 255);
            byte g = (byte)(color4f.G * 255);
            byte b = (byte)(color4f.B * 255);
            byte a = (byte)(color4f.A * 255);

            // Create and return a float array
            return new float[] { r, g, b, a };

        }
        private string FormatSystemColorToString(System.Drawing.Color color)
        {
            // Channels are printed as 0–255 integers in A, R, G, B order, the same layout
            // Format4FColorToString produces, so both kinds of color read alike in the exported
            // dictionary.
            return $"Color [A={color.A}, R={color.R}, G={color.G}, B={color.B}]";
        }
      
        /// <summary>
        /// Converts linear Color4f channels to sRGB-encoded 0–255 integers; alpha is scaled
        /// linearly.
        /// </summary>
        private string Format4FColorToString(Rhino.Display.Color4f color4f)

        {
            // Function to convert linear channel to sRGB
            int ConvertChannel(float linearChannel)
            {
                // This is the standard sRGB transfer function. For example, 0.5 gives
                // 1.055·0.5^(1/2.4) − 0.055 ≈ 0.735, which is 187 after scaling, while 0.002 uses
                // the linear branch, 0.002·12.92·255 ≈ 6.6, which gives 6.
                float srgbChannel = linearChannel <= 0.0031308f
                    ? linearChannel * 12.92f
                    : (float)(1.055 * Math.Pow(linearChannel, 1.0 / 2.4) - 0.055);
                // The cast truncates instead of rounding, and nothing clamps, so a linear value of
                // exactly 1.0 gives 255 and values above 1 give more than 255.
                return (int)(srgbChannel * 255);
            }
            // Convert each channel using the sRGB conversion function
            var r = ConvertChannel(color4f.R);
            var g = ConvertChannel(color4f.G);
            var b = ConvertChannel(color4f.B);

            // Alpha is typically not affected by gamma correction, hence this calculation remains as it was
            var a = (int)(color4f.A * 255);

            // The string uses the same "Color [A=…, R=…, G=…, B=…]" layout as
            // FormatSystemColorToString.
            return $"Color [A={a}, R={r}, G={g}, B={b}]";
        }
        /// <summary>
        /// Renames every material in the active document in place. For example, "/01_Oak Wood"
        /// becomes "01_Oak Wood" after trimming, then "Oak Wood" after the prefix is removed, then
        /// "Oak_Wood".
        /// </summary>
        private static void fixMaterialNames()
        {

            Rhino.DocObjects.Tables.MaterialTable materials = RhinoDoc.ActiveDoc.Materials;

            // Numbering starts at 1 and advances only for materials whose name is null, so the
            // generated names are consecutive among those materials.
            int namelessMaterialCounter = 1; // Initialize a counter for nameless materials

            foreach (Material material in materials)
            {
                // Null table slots are skipped and do not advance the counter.
                if (material != null)
                {
                    string currentName = "";
                    // An empty but non-null name takes this branch and stays empty, because every
                    // regex leaves an empty string unchanged.
                    if (material.Name != null)
                    {
                        // Name fix to deal with extra / characters in the name.
                        currentName = material.Name;

                        // Remove leading '/' if present
                        currentName = currentName.TrimStart('/');

                        // Remove leading numbers followed by an underscore
                        currentName = Regex.Replace(currentName, @"^\d+_", "");

                        // Sanitize string, replacing invalid characters with underscores
                        currentName = Regex.Replace(currentName, @"[^a-zA-Z0-9_]", "_");
                    }
                    else
                    {
                        // Check if currentName is null or empty and assign a generic name if so
                        if (string.IsNullOrEmpty(currentName))
                        {
                            // The first null-named material becomes UnnamedMaterial_1, the next
                            // UnnamedMaterial_2, and so on.
                            currentName = "UnnamedMaterial_" + namelessMaterialCounter.ToString();
                            namelessMaterialCounter++; // Increment the counter for the next unnamed material
                        }
                    }
                    // Names are written back even when they did not change, and two different
                    // names can become the same after sanitizing, such as "a b" and "a-b", which
                    // both become "a_b".
                    material.Name = currentName; // Set the sanitized and modified name back to the material object
                }
            }
        }
        //  This gets the UVW scale for a given texture.
        private static Vector3d GetUvwScale(Texture texture)
        {
            // Extract the scaling part of the UVW transform as a Vector3d
            if (texture == null)
            {
                // If no texture is applied, return a scale vector indicating no scaling
                return new Vector3d(1, 1, 1);
            }
            else
            {
                // Extract the scaling part of the UVW transform as a Vector3d
                Transform uvwTransform = texture.UvwTransform;
                // The diagonal equals the scale only when the UVW transform has no rotation or
                // shear; a 90° rotation, for example, puts 0 in M00 whatever the scale.
                double scaleX = uvwTransform.M00;
                double scaleY = uvwTransform.M11;
                double scaleZ = uvwTransform.M22; // Typically, for 2D textures, this might not be used.

                // The Z component is returned as stored, so it is 1 for an untransformed texture.
                return new Vector3d(scaleX, scaleY, scaleZ);
            }
        }
        /// <summary>
        /// Same result as the local GetBitmapOpacity helper in ProcessRhinoMaterials, but static
        /// and internal, so it can be called from elsewhere in the assembly without an instance.
        /// </summary>
        internal static string FormatAlphaBlendValues(Texture texture)
        {
            // The null case returns the same fixed string as the local helper, so callers of
            // either get identical output for an empty slot.
            if (texture == null)
                return "1,1,1,0,0";

            double mp, mt, mx, my, mz;
            // The five out values are written in the order GetAlphaBlendValues returns them and
            // formatted with the current culture.
            texture.GetAlphaBlendValues(out mp, out mt, out mx, out my, out mz);
            return $"{mp},{mt},{mx},{my},{mz}";
        }
    }


}
