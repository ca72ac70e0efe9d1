/*
 * Holds one material's colours, scalar PBR parameters, texture file paths and texture scales, and
 * converts colours and scales into float arrays for the MaterialX writer. Texture paths start as
 * "", so callers can compare them with "" without null checks. Scale arrays start as null and must
 * be set before their conversion methods are called.
 */
using System;
using Rhino.Display;

namespace SpacePortRhino7
{
    public class SFMaterial
    {
        public String Name { get; set; }
        /// <summary>
        /// BaseColor and PbrBaseColor are separate values; MaterialX export reads PbrBaseColor.
        /// </summary>
        public Color4f BaseColor { get; set; }
        public Color4f PbrBaseColor { get; set; }
        public Color4f PbrEmission { get; set; }
        public Color4f PbrSubsurfaceScatteringColor { get; set; }
        public double PbrClearcoat { get; set; }
        public double PbrClearcoatRoughness { get; set; }
        /// <summary>
        /// PbrMetallic and PbrRoughness are doubles narrowed to float when handed to
        /// CreateMaterialX.
        /// </summary>
        public double PbrMetallic { get; set; }
        public double PbrRoughness { get; set; }
        public double PbrReflectiveIOR { get; set; }
        public double PbrOpacity { get; set; }
        public double PbrOpacityIOR { get; set; }
        public double PbrOpacityRoughness { get; set; }
        public double PbrSheen { get; set; }
        public double PbrSheenTint { get; set; }
        public double PbrSpecular { get; set; }
        public double PbrSpecularTint { get; set; }
        public double PbrSubsurface { get; set; }
        public double PbrSubsurfaceScatteringRadius { get; set; }
        public float Metallicness { get; set; }

        // Paths to various textures
        public String PbrBaseColorTexturePath { get; set; } = "";
        public String BitmapTexturePath { get; set; } = "";
        public String BumpTexturePath { get; set; } = "";
        public string OpacityTexturePath { get; set; } = "";
        public string TransparencyTexturePath { get; set; } = "";
        public string PbrSubsurfaceTexturePath { get; set; } = "";
        public string PbrSubsurfaceScatteringTexturePath { get; set; } = "";
        public string PbrSubsurfaceScatteringRadiusTexturePath { get; set; } = "";
        public string PbrMetallicTexturePath { get; set; } = "";
        public string PbrSpecularTexturePath { get; set; } = "";
        public string PbrSpecularTintTexturePath { get; set; } = "";
        public string PbrRoughnessTexturePath { get; set; } = "";
        public string PbrAnisotropicTexturePath { get; set; } = "";
        public string PbrAnisotropicRotationTexturePath { get; set; } = "";
        public string PbrSheenTexturePath { get; set; } = "";
        public string PbrSheenTintTexturePath { get; set; } = "";
        public string PbrClearcoatTexturePath { get; set; } = "";
        public string PbrClearcoatRoughnessTexturePath { get; set; } = "";
        public string PbrOpacityIorTexturePath { get; set; } = "";
        public string PbrOpacityRoughnessTexturePath { get; set; } = "";
        public string PbrEmissionTexturePath { get; set; } = "";
        public string PbrAmbientOcclusionTexturePath { get; set; } = "";
        public string PbrDisplacementTexturePath { get; set; } = "";
        public string PbrClearcoatBumpTexturePath { get; set; } = "";
        public string PbrAlphaTexturePath { get; set; } = "";

        // Texture scaling 
        public double[] pbrBaseColorTextureScale { get; set; }
        public double[] pbrAlphaTextureScale { get; set; }
        public double[] pbrClearcoatBumpTextureScale { get; set; }
        public double[] pbrDisplacementTextureScale { get; set; }
        public double[] pbrAmbientOcclusionTextureScale { get; set; }
        public double[] pbrEmissionTextureScale { get; set; }
        public double[] pbrOpacityTextureScale { get; set; }
        public double[] pbrOpacityRoughnessTextureScale { get; set; }
        public double[] pbrOpacityIorTextureScale { get; set; }
        public double[] pbrClearcoatRoughnessTextureScale { get; set; }
        public double[] pbrClearcoatTextureScale { get; set; }
        public double[] pbrSheenTintTextureScale { get; set; }
        public double[] pbrSheenTextureScale { get; set; }
        public double[] pbrAnisotropicRotationTextureScale { get; set; }
        public double[] pbrAnisotropicTextureScale { get; set; }
        public double[] pbrRoughnessTextureScale { get; set; }
        public double[] pbrSpecularTintTextureScale { get; set; }
        public double[] pbrSpecularTextureScale { get; set; }
        public double[] pbrMetallicTextureScale { get; set; }
        public double[] pbrSubsurfaceScatteringRadiusTextureScale { get; set; }
        public double[] pbrSubsurfaceScatteringTextureScale { get; set; }
        public double[] pbrSubsurfaceTextureScale { get; set; }
        public double[] transparencyTextureScale { get; set; }
        public double[] opacityTextureScale { get; set; }
        public double[] bumpTextureScale { get; set; }
        public double[] bitmapTextureScale { get; set; }
        public double[] pbrBaseColorScale { get; set; }

        /// <summary>
        /// The order is R, G, B, A, so an opaque red Color4f(1, 0, 0, 1) becomes {1, 0, 0, 1}.
        /// </summary>
        public float[] ConvertColor4fToFloatArray(Color4f color4f)
        {
            return new float[] { color4f.R, color4f.G, color4f.B, color4f.A };
        }

        /// <summary>
        /// Turns a 2D scale into three floats with z fixed at 1: {2.0, 0.5} gives {2f, 0.5f, 1f}. A
        /// null array throws NullReferenceException, one with fewer than two elements throws
        /// IndexOutOfRangeException, and extra elements are ignored.
        /// </summary>
        public float[] ConvertTextureScaleToFArray(double[] scale)
        {
            return new float[] { (float)scale[0], (float)scale[1], 1 };
        }

        public float[] BaseColorAsFloat()
        {
            return ConvertColor4fToFloatArray(BaseColor);
        }
        public float[] PbrBaseColorAsFloat()
        {
            return ConvertColor4fToFloatArray(PbrBaseColor);
        }
        public float[] PbrEmissionAsFloat()
        {
            return ConvertColor4fToFloatArray(PbrEmission);
        }
        public float[] PbrSubsurfaceScatteringColorAsFloat()
        {
            return ConvertColor4fToFloatArray(PbrSubsurfaceScatteringColor);
        }
        /// <summary>
        /// Base colour, roughness, metallic, normal and opacity are the five scale conversions used
        /// when SFExport writes MaterialX files.
        /// </summary>
        public float[] PbrBaseColorTextureScaleAsFloat()
        {
            return ConvertTextureScaleToFArray(pbrBaseColorTextureScale);
        }
        public float[] PbrRoughnessTextureScaleAsFloat()
        {
            return ConvertTextureScaleToFArray(pbrRoughnessTextureScale);
        }
        public float[] PbrMetallicTextureScaleAsFloat()
        {
            return ConvertTextureScaleToFArray(pbrMetallicTextureScale);
        }
        /// <summary>
        /// The normal-map scale comes from bumpTextureScale; there is no separate normal scale
        /// field.
        /// </summary>
        public float[] PbrNormalTextureScaleAsFloat()
        {
            return ConvertTextureScaleToFArray(bumpTextureScale);
        }
        public float[] PbrOpacityTextureScaleAsFloat()
        {
            // Reads opacityTextureScale, not pbrOpacityTextureScale.
            return ConvertTextureScaleToFArray(opacityTextureScale);
        }
        /// <summary>
        /// Ambient occlusion and displacement follow the same {u, v, 1} rule.
        /// </summary>
        public float[] PbrAmbientOcclusionTextureScaleAsFloat()
        {
            return ConvertTextureScaleToFArray(pbrAmbientOcclusionTextureScale);
        }
        public float[] PbrDisplacementTextureScaleAsFloat()
        {
            return ConvertTextureScaleToFArray(pbrDisplacementTextureScale);
        }
    }
}
