// Stand-in for RhinoCommon's Rhino.DocObjects.Tables: the model's layer, object, material, block and view tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Each table keeps its items in a list. Adding a layer, material or block definition sets its
    /// Index to its position in that list. Finding an object by id also searches the objects inside
    /// block definitions.
    /// </summary>
    public class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> m_layers = new List<Layer>();
        public int Count => m_layers.Count;
        public Layer this[int index] => index >= 0 && index < m_layers.Count ? m_layers[index] : null;

        public int Add(Layer layer)
        {
            layer.Index = m_layers.Count;
            m_layers.Add(layer);
            return layer.Index;
        }

        public int Find(string layerName, bool ignoreDeletedLayers) =>
            FindLayer(layerName, ignoreDeletedLayers)?.Index ?? -1;

        public Layer FindName(string layerName) => FindLayer(layerName, true);
        public Layer FindId(Guid id) => m_layers.FirstOrDefault(l => l.Id == id);

        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            if (this[layerIndex] == null) return false;
            newSettings.Index = layerIndex;
            m_layers[layerIndex] = newSettings;
            return true;
        }

        private Layer FindLayer(string name, bool ignoreDeleted) =>
            m_layers.FirstOrDefault(l => l.Name == name && !(ignoreDeleted && l.IsDeleted));

        public IEnumerator<Layer> GetEnumerator() => m_layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable : IEnumerable<Material>
    {
        private readonly List<Material> m_materials = new List<Material>();
        public int Count => m_materials.Count;
        public Material this[int index] => index >= 0 && index < m_materials.Count ? m_materials[index] : null;

        public int Add(Material material)
        {
            material.Index = m_materials.Count;
            m_materials.Add(material);
            return material.Index;
        }

        public int Find(string materialName, bool exact) =>
            m_materials.FindIndex(m => !m.IsDeleted && (exact ? m.Name == materialName
                : string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase)));

        public IEnumerator<Material> GetEnumerator() => m_materials.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        private readonly List<InstanceDefinition> m_definitions = new List<InstanceDefinition>();
        public int Count => m_definitions.Count;
        public InstanceDefinition this[int index] => index >= 0 && index < m_definitions.Count ? m_definitions[index] : null;

        internal InstanceDefinition Add(string name)
        {
            var definition = new InstanceDefinition { Name = name, Index = m_definitions.Count };
            m_definitions.Add(definition);
            return definition;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => m_definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The model's own objects; block definition objects are found by id only.</summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc m_doc;
        private readonly List<RhinoObject> m_objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { m_doc = doc; }

        internal RhinoObject Add(RhinoObject obj)
        {
            obj.Document = m_doc;
            m_objects.Add(obj);
            return obj;
        }

        public Guid AddMesh(Mesh mesh) => Add(new RhinoObject { Geometry = mesh }).Id;

        public RhinoObject FindId(Guid id) =>
            m_objects.FirstOrDefault(o => o.Id == id)
            ?? m_doc.InstanceDefinitions.SelectMany(d => d.Objects).FirstOrDefault(o => o.Id == id);

        public RhinoObject Find(Guid id) => FindId(id);

        public RhinoObject[] FindByLayer(Layer layer) =>
            m_objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

        public bool Delete(RhinoObject obj, bool quiet) => m_objects.Remove(obj);

        public RhinoObject MostRecentObject() => m_objects.LastOrDefault();

        public IEnumerator<RhinoObject> GetEnumerator() => m_objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The model's one view; drawing is left to the host program.</summary>
    public class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();
        /// <summary>
        /// Redraw does nothing in this stub, unlike RhinoCommon, where it redraws the document's
        /// views.
        /// </summary>
        public void Redraw() { }
    }
}
