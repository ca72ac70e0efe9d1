/*
 * Builds one MaterialX 1.38 document per material and saves it as <name>.mtlx in the given
 * directory. Each standard_surface input gets either a constant value or a nodename link to a
 * tiledimage node that reads a texture. A bump texture goes through a normalmap node into the
 * shader's normal input. All node names derive from the material name, so two materials of the
 * same name in one directory overwrite each other's file. Numbers use the invariant culture and
 * round-trip format, so the decimal point is the same on every system language.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Valvavex.Usd
{
    //writes a material as a MaterialX document: a standard_surface fed by its textures, and a surfacematerial
    public class Materials
    {
        private static readonly CultureInfo culture = CultureInfo.InvariantCulture;

        //texture paths are relative to the directory, empty when the material has no such texture
        public void CreateMaterialX(string directory, string name,
            string baseColorTexture, string roughnessTexture, string metallicTexture, string bumpTexture, string opacityTexture,
            float[] baseColor, float metallic, float roughness,
            float[] baseColorScale, float[] roughnessScale, float[] metallicScale, float[] normalScale, float[] opacityScale)
        {
            var document = new XElement("materialx", new XAttribute("version", "1.38"));
            var shader = new XElement("standard_surface", new XAttribute("name", name + "_shader"), new XAttribute("type", "surfaceshader"),
                Input("base", "float", value: "1"));

            //adds a tiledimage node reading the texture, repeated by the first two numbers of the scale
            string TiledImage(string imageName, string type, string texture, float[] scale)
            {
                // Image nodes are added to the document at once, while the shader is added only
                // after all of them, so in the file every image precedes the shader that links to
                // it.
                document.Add(new XElement("tiledimage", new XAttribute("name", imageName), new XAttribute("type", type),
                    Input("file", "filename", value: texture),
                    Input("uvtiling", "vector2", value: Join(scale.Take(2)))));
                return imageName;
            }

            void AddInput(string input, string type, string texture, float[] scale, string value)
            {
                if (string.IsNullOrEmpty(texture))
                {
                    shader.Add(Input(input, type, value: value));
                    return;
                }
                // For material Oak and input base_color, the node is named Oak_base_color_image.
                shader.Add(Input(input, type, node: TiledImage(name + "_" + input + "_image", type, texture, scale)));
            }

            // A fourth base colour entry is alpha. For {0.8, 0.2, 0.1, 0.5}, base_color is "0.8,
            // 0.2, 0.1" and opacity is the grey "0.5, 0.5, 0.5". Three entries give opacity 1.
            float alpha = baseColor.Length > 3 ? baseColor[3] : 1f;
            AddInput("base_color", "color3", baseColorTexture, baseColorScale, Join(baseColor.Take(3)));
            AddInput("metalness", "float", metallicTexture, metallicScale, Join(new[] { metallic }));
            AddInput("specular_roughness", "float", roughnessTexture, roughnessScale, Join(new[] { roughness }));
            AddInput("opacity", "color3", opacityTexture, opacityScale, Join(new[] { alpha, alpha, alpha }));
            if (!string.IsNullOrEmpty(bumpTexture))
            {
                document.Add(new XElement("normalmap", new XAttribute("name", name + "_normalmap"), new XAttribute("type", "vector3"),
                    Input("in", "vector3", node: TiledImage(name + "_normal_image", "vector3", bumpTexture, normalScale))));
                shader.Add(Input("normal", "vector3", node: name + "_normalmap"));
            }

            document.Add(shader);
            document.Add(new XElement("surfacematerial", new XAttribute("name", name), new XAttribute("type", "material"),
                Input("surfaceshader", "surfaceshader", node: name + "_shader")));
            Directory.CreateDirectory(directory);
            // The directory is created first so Save finds its folder. An existing file of that
            // name is overwritten.
            new XDocument(new XDeclaration("1.0", "utf-8", null), document).Save(Path.Combine(directory, name + ".mtlx"));
        }

        private static XElement Input(string name, string type, string value = null, string node = null)
        {
            return new XElement("input", new XAttribute("name", name), new XAttribute("type", type),
                value == null ? null : new XAttribute("value", value),
                node == null ? null : new XAttribute("nodename", node));
        }

        private static string Join(System.Collections.Generic.IEnumerable<float> values) =>
            string.Join(", ", values.Select(v => v.ToString("R", culture)));
    }
}
