/*
 * Decides whether the document holds any object whose render meshes exceed two million vertices,
 * counting block instances by the objects in their definition. It records those objects in a
 * static list for later lookup, and objects are processed in parallel over a snapshot of the
 * document's objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;
using static Rhino.DocObjects.RhinoObject;
using Eto.Forms;

namespace SpacePortRhino7.Utilities
{
    class CheckMeshes
    {
        /// <summary>
        /// Shared between calls and returned directly by GetHighPolyObjects, so a later
        /// hasBigMeshes call clears a list that a caller may still hold.
        /// </summary>
        private static List<RhinoObject> m_highPolyObjects = new List<RhinoObject>();
        public static bool hasBigMeshes(RhinoDoc doc)
        {
            var hasBigMeshes = false;
            m_highPolyObjects.Clear(); //only this check's objects are reported
            if (!doc.Objects.Any())
            {
                RhinoApp.WriteLine("No objects to process.");
                return false;
            }

            var allObjects = new ConcurrentBag<(RhinoObject rhinoObject, int vertexCount)>();

            // ToList takes a snapshot of the non-null objects before the parallel loop, and each
            // object is handled on a pool thread.
            Parallel.ForEach(doc.Objects.Where(obj => obj != null).ToList(), rhinoObject =>
            {
                int vertexCount = 0;

                if (rhinoObject.ObjectType == ObjectType.InstanceReference)
                {
                    if (rhinoObject is InstanceObject instanceObject)
                    {
                        // Each instance counts its whole definition separately, so three instances
                        // of a block with 800,000 vertices are each counted as 800,000, never
                        // 2,400,000 together.
                        InstanceDefinition idef = doc.InstanceDefinitions[instanceObject.InstanceDefinition.Index];
                        if (idef != null)
                        {
                            var childObjects = idef.GetObjectIds();
                            foreach (var childId in childObjects)
                            {
                                var childObject = doc.Objects.FindId(childId);
                                // Child objects that can't be found, or that return no render
                                // meshes, add nothing to the count.
                                var meshes = childObject?.GetMeshes(MeshType.Render);
                                if (meshes != null)
                                {
                                    vertexCount += meshes.Sum(mesh => mesh.Vertices.Count);
                                }
                            }
                        }
                    }
                }
                else
                {
                    var meshes = rhinoObject.GetMeshes(MeshType.Render);
                    if (meshes != null)
                    {
                        vertexCount = meshes.Sum(mesh => mesh.Vertices.Count);
                    }
                }

                if (vertexCount > 2)
                {
                    allObjects.Add((rhinoObject, vertexCount));
                }

                // The threshold is strict: exactly 2,000,000 vertices isn't flagged, 2,000,001 is.
                // Two render meshes of 1,500,000 and 600,000 total 2,100,000 and are flagged.
                if (vertexCount > 2000000)
                {
                    // The lock is needed because List<T> isn't safe for concurrent Add.
                    lock (m_highPolyObjects)
                    {
                        m_highPolyObjects.Add(rhinoObject);
                    }
                    hasBigMeshes = true;
                }
            });
            return hasBigMeshes;
        }

        public static List<RhinoObject> GetHighPolyObjects()
        {
            return m_highPolyObjects;
        }
    }
}
