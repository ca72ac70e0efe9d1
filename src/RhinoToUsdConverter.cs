/*
 * Exports a Rhino document's render meshes to USD stage files. PrepareObjectsForExport stores the
 * settings, splits the document's objects into chunks with roughly equal vertex totals, and writes
 * each chunk in parallel to its own stage file. In each file, meshes are placed under their layer
 * path and bound to sanitized material names. When instancing is on, instance references are
 * written afterwards to a single instances stage: each definition is written once, recursing into
 * nested definitions, and each reference becomes an instance that carries its transform. Geometry
 * and matrices reach the stage as culture-invariant text, and the fields set at the start of
 * PrepareObjectsForExport are read by every later step.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.UI;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Valvavex;
using System.Threading;
using Valvavex.Usd;
using Rhino.DocObjects.Tables;

namespace SpacePortRhino7
{
    public class RhinoToUsdConverter
    {
        /// <summary>
        /// When true, instance references are left out of chunk meshing and written as USD
        /// instances to the instances stage; when false, their definition geometry is flattened
        /// into the chunk meshes.
        /// </summary>
        private bool m_useInstances;
        private ExportSettings m_exportSettings;
        /// <summary>
        /// Read by ExportInstanceDefinition to build the
        /// "/World/&lt;model&gt;/Geometry/&lt;definition&gt;" path that instances point at.
        /// </summary>
        private string m_modelName;

        /// <summary>
        /// Fallback material name: GetAllMaterialNames always adds it to the material list, so
        /// every chunk stage creates it before meshes bind to it.
        /// </summary>
        private string m_defaultMatName = "SFDefaultMat";


        private static int m_ChunkSize = 1000;
        /// <summary>
        /// The chunk count is the processor count times this value. For example, 8 cores give 16
        /// chunks, while the ParallelOptions still limit the work to 8 at a time, so fast threads
        /// pick up extra chunks.
        /// </summary>
        private static int m_ThreadMultiplier = 2;

        public RhinoToUsdConverter()
        {
        }

        public void PrepareObjectsForExport(
            RhinoDoc doc,
            ExportSettings exportSettings,
            double metresPerUnit,
            string modelName,
            bool useInstances,
            AppLogger exportLogger)
        {
            // These fields must be set before CreateBalancedChunks runs, because its vertex
            // counting branches on m_useInstances.
            m_exportSettings = exportSettings;
            m_modelName = modelName;
            m_useInstances = useInstances;

            List<List<RhinoObject>> chunks = CreateBalancedChunks(doc, Environment.ProcessorCount * m_ThreadMultiplier, exportLogger);

            // Collected up front so that the instances stage can be written after all chunk files
            // are finished.
            var instancedObjects = doc.Objects
                .Where(obj => obj.ObjectType == ObjectType.InstanceReference)
                .ToList();

            // These meshing parameters are passed along but only used as a parameter; meshes come
            // from each object's existing render meshes.
            MeshingParameters meshingParameters = new MeshingParameters { SimplePlanes = true };

            // Names are sanitized the same way as in ProcessMeshes, so that every material a mesh
            // binds to already exists in the stage.
            List<string> materialNames = GetAllMaterialNames(doc, exportLogger);

            materialNames.ForEach(exportLogger.Debug);

            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

            int completedTasks = 0;

            // Status bar calls are marshalled to the UI thread because the chunk work below runs
            // on pool threads.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                StatusBar.ShowProgressMeter(0, chunks.Count, "Exporting Meshes...", true, true);
            }));
            // Each chunk writes its own file under a fresh GUID name, so parallel writers never
            // share a stage; progress is counted in chunks, not objects.
            Parallel.ForEach(chunks, parallelOptions, chunk =>
            {
                ExportChunkObjectsToUSD(chunk, metresPerUnit, modelName, materialNames, meshingParameters, doc, exportLogger);
                // Interlocked keeps the shared counter correct when several chunks finish at the
                // same time.
                Interlocked.Increment(ref completedTasks);
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    StatusBar.UpdateProgressMeter(completedTasks, true);
                }));
            });

            RhinoApp.InvokeOnUiThread(new Action(StatusBar.HideProgressMeter));


            // Instances are exported sequentially after the parallel mesh pass, into a single
            // stage file.
            if (m_useInstances)
            {
                ExportInstancedObjectsToUsd(instancedObjects, metresPerUnit, modelName, materialNames, meshingParameters, doc, exportLogger);
            }

        }

        /// <summary>
        /// Greedy balancing: objects are sorted by descending vertex count and each goes to the
        /// chunk with the smallest running total. For example, counts 500, 300, 200 and 100 in 2
        /// chunks go as follows: 500 to chunk 0, 300 to chunk 1, 200 to chunk 1 (500 vs 300), then
        /// 100 to chunk 0 (a 500/500 tie resolves to the first index), giving 600 and 500.
        /// </summary>
        private List<List<RhinoObject>> CreateBalancedChunks(RhinoDoc doc, int chunkCount, AppLogger exportLogger)
        {
            if (!doc.Objects.Any())
            {
                exportLogger.Information("No objects to process.");
                return new List<List<RhinoObject>>();
            }

            var allObjects = new ConcurrentBag<(RhinoObject obj, int vertexCount)>();
            // Vertex counting runs in parallel across objects, so results go into a ConcurrentBag
            // rather than a List.
            Parallel.ForEach((doc.Objects.Where(obj => obj != null)).ToList(), rhinoObject =>
            {
                int vertexCount = 0;
                // With flattening, a reference is weighted by the render-mesh vertices of its
                // definition's members, since ProcessMeshes will emit exactly that geometry for
                // it.
                if (!m_useInstances && rhinoObject.ObjectType == ObjectType.InstanceReference)
                {
                    InstanceObject instanceObj = rhinoObject as InstanceObject;
                    if (instanceObj != null)
                    {
                        InstanceDefinition instanceDef = doc.InstanceDefinitions[instanceObj.InstanceDefinition.Index];
                        if (instanceDef != null)
                        {
                            foreach (var objId in instanceDef.GetObjectIds())
                            {
                                var obj = doc.Objects.FindId(objId);
                                if (obj != null)
                                {
                                    var meshes = obj.GetMeshes(Rhino.Geometry.MeshType.Render);
                                    if (meshes != null)
                                    {
                                        vertexCount += meshes.Sum(mesh => mesh.Vertices.Count);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    var meshes = rhinoObject.GetMeshes(Rhino.Geometry.MeshType.Render);
                    if (meshes != null)
                    {
                        vertexCount = meshes.Sum(mesh => mesh.Vertices.Count);
                    }
                }
                // Objects with two or fewer vertices cannot form a face and are dropped, so they
                // never reach a chunk.
                if (vertexCount > 2)
                {
                    allObjects.Add((rhinoObject, vertexCount));
                }
            });

            exportLogger.Debug("Sorting objects by vertex count");
            var sortedObjects = allObjects.OrderByDescending(kv => kv.vertexCount);

            if (allObjects.IsEmpty)
            {
                exportLogger.Information("No objects with render meshes found.");
                // Returns chunkCount lists so that callers see the usual shape; each one is empty,
                // so ExportChunkObjectsToUSD returns at once for every chunk.
                return Enumerable.Repeat(new List<RhinoObject>(), chunkCount).ToList();
            }

            var chunks = new List<List<RhinoObject>>(chunkCount);
            int[] chunkVertexCounts = new int[chunkCount];

            for (int i = 0; i < chunkCount; i++)
            {
                chunks.Add(new List<RhinoObject>());
            }

            foreach (var (rhinoObject, vertexCount) in sortedObjects)
            {
                // Array.IndexOf returns the first position holding the minimum, so ties go to the
                // lowest chunk index.
                int minIndex = Array.IndexOf(chunkVertexCounts, chunkVertexCounts.Min());
                chunks[minIndex].Add(rhinoObject);
                chunkVertexCounts[minIndex] += vertexCount;
            }

            return chunks;
        }


        private void ExportChunkObjectsToUSD(
            List<RhinoObject> chunk,
            double metresPerUnit,
            string modelName,
            List<string> materialNames,
            MeshingParameters meshingParameters,
            RhinoDoc doc,
            AppLogger exportLogger)

        {
            // Empty chunks return before any stage file is created, so no empty Chunk_ files are
            // written.
            if (!chunk.Any())
            {
                return;
            }

            string usdLayerStage = Path.Combine(m_exportSettings.USDLayersDirectory, $"Chunk_{Guid.NewGuid()}.usd");
            exportLogger.Debug("Creating chunk usd file with a model name of " + modelName + " and a usdLayerStage value of " + usdLayerStage);
            UsdStage usdLayerStageObj = new UsdStage();
            // Materials and meshes are written only if the stage was both created and opened;
            // otherwise the chunk is skipped without logging.
            if (usdLayerStageObj.CreateNewStage(metresPerUnit, usdLayerStage, modelName) && usdLayerStageObj.OpenStage(usdLayerStage))
            {
                usdLayerStageObj.CreateMaterials(materialNames);
                ProcessMeshes(chunk, usdLayerStageObj, doc, meshingParameters, exportLogger);
                usdLayerStageObj.SaveStage();
                // The stage is saved and then unloaded so that this parallel worker does not keep
                // it open after writing.
                usdLayerStageObj.UnloadStage();
            }
        }

        private void ExportInstancedObjectsToUsd(
            List<RhinoObject> instancedObjects,
            double metresPerUnit,
            string modelName,
            List<string> materialNames,
            MeshingParameters meshingParameters,
            RhinoDoc doc,
            AppLogger exportLogger)
        {
            if (!instancedObjects.Any())
            {
                return;
            }

            // Unlike the chunk files, all instances go into one fixed file named by the export
            // settings.
            string instanceStage = Path.Combine(m_exportSettings.SfDirectory, m_exportSettings.UsdInstancesFileName);
            UsdStage usdStage = new UsdStage();
            if (usdStage.CreateNewStage(metresPerUnit, instanceStage, modelName))
            {
                if (usdStage.OpenStage(instanceStage))
                {

                    usdStage.CreateMaterials(materialNames);
                    ProcessInstances(instancedObjects, usdStage, doc, exportLogger);
                    usdStage.SaveStage();
                    usdStage.UnloadStage();
                }

            }
        }

        /// <summary>
        /// For each object, collects its render meshes and sends each non-empty one to
        /// ExportMeshToUSD under the object's layer path. Flattened instance references contribute
        /// their definition members' meshes, transformed into place. When instancing is on, an
        /// instance reference matches neither branch, so it logs the "No meshes found" error.
        /// </summary>
        public void ProcessMeshes(List<RhinoObject> layerObjects, UsdStage usdStage, RhinoDoc doc, MeshingParameters meshingParameters, AppLogger exportLogger)
        {
            var processedMeshesCount = 0;

            foreach (var currentObj in layerObjects)
            {
                var meshes = new List<Mesh>();
                Transform transformationMatrix = Transform.Identity;

                if (!m_useInstances && currentObj.ObjectType == ObjectType.InstanceReference)
                {

                    var instanceReference = currentObj as InstanceObject;
                    if (instanceReference != null)
                    {
                        // The reference's transform is applied to each member mesh so that the
                        // flattened geometry lands where the instance sits in the model.
                        transformationMatrix = instanceReference.InstanceXform;
                        var instanceDefinition = doc.InstanceDefinitions[instanceReference.InstanceDefinition.Index];
                        if (instanceDefinition != null)
                        {
                            foreach (var objId in instanceDefinition.GetObjectIds())
                            {
                                var obj = doc.Objects.FindId(objId);
                                var objMeshes = obj?.GetMeshes(Rhino.Geometry.MeshType.Render);
                                if (objMeshes != null)
                                {
                                    foreach (var mesh in objMeshes)
                                    {
                                        mesh.Transform(transformationMatrix);
                                        meshes.Add(mesh);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (currentObj.ObjectType != ObjectType.InstanceReference)
                {
                    var objMeshes = currentObj.GetMeshes(Rhino.Geometry.MeshType.Render);
                    if (objMeshes != null)
                    {
                        meshes.AddRange(objMeshes);
                    }
                }

                if (meshes.Count > 0)
                {
                    // All meshes of one object share the object's GUID; it is used only to select
                    // the object in Rhino if CreateMesh fails.
                    Guid meshId = currentObj.Id;
                    foreach (var mesh in meshes)
                    {
                        var vertices = new List<Point3f>(mesh.Vertices);
                        var normals = new List<Vector3f>(mesh.Normals);
                        var uvCoordinates = new List<Point2f>(mesh.TextureCoordinates.ToList());
                        var indices = new List<int>(mesh.Faces.ToIntArray(false));

                        int layerIndex = currentObj.Attributes.LayerIndex;
                        Layer rhinoStageLayer = doc.Layers[layerIndex];
                        // Layer path is derived from the owning object, not from the definition
                        // member, so flattened geometry stays on the reference's layer.
                        string layerPath = GetFullLayerPath(rhinoStageLayer, doc);

                        if (vertices.Count > 0)
                        {
                            string materialName = GetMaterialName(currentObj, doc);
                            // Rhino's "Default Material" and empty names map to the fallback
                            // material that every stage creates.
                            if (string.IsNullOrEmpty(materialName) || materialName == "Default Material")
                            {
                                materialName = m_defaultMatName;
                            }

                            materialName = IOHandling.sanitizeString(materialName);

                            ExportMeshToUSD(doc, layerPath, usdStage, mesh, materialName, meshId, vertices, normals, uvCoordinates, indices, false, exportLogger);
                            processedMeshesCount++;
                        }

                    }
                }
                else
                {
                    exportLogger.Error($"No meshes found for object with GUID: {currentObj.Id}");
                }


            }
        }

        /// <summary>
        /// Writes one USD instance per instance reference. The dictionary maps a definition index
        /// to its exported path, so a definition shared by many references, or nested in several
        /// places, is written once and afterwards only referenced.
        /// </summary>
        public void ProcessInstances(List<RhinoObject> objects, UsdStage usdStage, RhinoDoc doc, AppLogger exportLogger)
        {
            var processedInstanceDefinitions = new Dictionary<int, string>();

            exportLogger.Information($"Processing {objects.Count} instance definitions");

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                StatusBar.ShowProgressMeter(0, objects.Count, "Exporting Instances...", true, true);
            }));
            int completedTasks = 0;
            foreach (var currentObj in objects)
            {
                if (currentObj.ObjectType == ObjectType.InstanceReference)
                {
                    var instanceReference = currentObj as InstanceObject;
                    if (instanceReference != null)
                    {
                        var instanceDef = doc.InstanceDefinitions[instanceReference.InstanceDefinition.Index];
                        // A definition may already be present because an earlier definition
                        // exported it as a nested child; in that case only a new instance is
                        // added.
                        if (!processedInstanceDefinitions.ContainsKey(instanceDef.Index))
                        {
                            string usdId = ExportInstanceDefinition(instanceDef, usdStage, doc, processedInstanceDefinitions, exportLogger);
                            processedInstanceDefinitions.Add(instanceDef.Index, usdId);
                            CreateUsdInstance(usdStage, usdId, instanceReference);
                        }
                        else
                        {
                            CreateUsdInstance(usdStage, processedInstanceDefinitions[instanceDef.Index], instanceReference);
                        }
                    }
                    // Progress counts only instance references, matching the meter's maximum when
                    // the list holds only references, as PrepareObjectsForExport passes.
                    completedTasks++;
                    RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        StatusBar.UpdateProgressMeter(completedTasks, true);
                    }));
                }
            }

            RhinoApp.InvokeOnUiThread(new Action(StatusBar.HideProgressMeter));

        }

        /// <summary>
        /// Depth-first export: nested definitions are exported and recorded in the shared
        /// dictionary before the instance placing them is created, and plain members are written as
        /// instanceable meshes under the sanitized definition name. The returned path is what
        /// CreateUsdInstance refers to.
        /// </summary>
        private string ExportInstanceDefinition(InstanceDefinition instanceDefinition,
                                         UsdStage usdStage,
                                         RhinoDoc doc,
                                         Dictionary<int, string> processedInstanceDefinitions,
                                         AppLogger exportLogger)
        {
            // Sanitize instance definition's name and determine layer path
            string instanceDefinitionName = IOHandling.sanitizeString(instanceDefinition.Name);

            var instances = instanceDefinition.GetObjects();
            foreach (var obj in instances)
            {
                if (obj.ObjectType == ObjectType.InstanceReference)
                {
                    var nestedInstance = obj as InstanceObject;
                    var nestedDef = doc.InstanceDefinitions[nestedInstance.InstanceDefinition.Index];
                    //each definition is exported once, and placed inside its parent by an instance
                    if (!processedInstanceDefinitions.ContainsKey(nestedDef.Index))
                    {
                        processedInstanceDefinitions.Add(nestedDef.Index, ExportInstanceDefinition(nestedDef, usdStage, doc, processedInstanceDefinitions, exportLogger));
                    }
                    // The fourth argument places the nested instance under the parent definition's
                    // name rather than at the default location.
                    CreateUsdInstance(usdStage, processedInstanceDefinitions[nestedDef.Index], nestedInstance, instanceDefinitionName);
                }
                else
                {
                    ExportNonInstanceObject(obj, usdStage, doc, instanceDefinitionName, exportLogger);
                }
            }

            return IOHandling.sanitizePath("/World/" + m_modelName + "/Geometry/" + instanceDefinition.Name);
        }

        private void ExportNonInstanceObject(RhinoObject obj,
                                             UsdStage usdStage,
                                             RhinoDoc doc,
                                             string rootPath,
                                             AppLogger exportLogger)
        {
            // All of the object's render meshes are merged into one mesh, so each definition
            // member becomes a single USD mesh.
            List<Mesh> meshes = new List<Mesh>(obj.GetMeshes(Rhino.Geometry.MeshType.Render));
            var combinedMesh = new Mesh();
            foreach (var mesh in meshes)
            {
                combinedMesh.Append(mesh);
            }

            // Convert mesh components to lists
            var vertices = combinedMesh.Vertices
                            .Select(v => new Rhino.Geometry.Point3f(v.X, v.Y, v.Z))
                            .ToList();

            var normals = combinedMesh.Normals
                            .Select(n => new Rhino.Geometry.Vector3f(n.X, n.Y, n.Z))
                            .ToList();

            var uvCoordinates = combinedMesh.TextureCoordinates
                                 .Select(uv => new Rhino.Geometry.Point2f(uv.X, uv.Y))
                                 .ToList();

            var indices = new List<int>(combinedMesh.Faces.ToIntArray(false));
            string materialName = IOHandling.sanitizeString(GetMaterialName(obj, doc));

            // A fresh GUID is created here only to label this mesh in the failure log.
            var guid = Guid.NewGuid();


            ExportMeshToUSD(doc, rootPath, usdStage, combinedMesh, materialName, guid, vertices, normals, uvCoordinates, indices, true, exportLogger);
        }

        /// <summary>
        /// Builds the text matrix for a reference and adds the instance to the stage. Nothing is
        /// created if the matrix string is empty.
        /// </summary>
        private void CreateUsdInstance(UsdStage usdStage, string usdId, InstanceObject instanceObject, string layerPath = null)
        {
            Transform instanceMatrix = instanceObject.InstanceXform;

            // M03, M13 and M23 are the translation column of Rhino's Transform. Only they go
            // through SystemUnitsToCentimeters; rotation and scale terms are unitless and stay as
            // they are.
            instanceMatrix.M03 = RhinoUnits.SystemUnitsToCentimeters(instanceMatrix.M03);
            instanceMatrix.M13 = RhinoUnits.SystemUnitsToCentimeters(instanceMatrix.M13);
            instanceMatrix.M23 = RhinoUnits.SystemUnitsToCentimeters(instanceMatrix.M23);

            string resultInstanceMatrix = TransformToString(instanceMatrix);

            if (!string.IsNullOrEmpty(resultInstanceMatrix))
            {
                usdStage.CreateInstance(usdId, resultInstanceMatrix, layerPath);
            }
        }


        /// <summary>
        /// Serialises mesh data into the tuple strings that CreateMesh takes, for example "(1, 2,
        /// 3)(4, 5, 6)" for two vertices, with no separator between tuples. Any exception from
        /// CreateMesh is logged and the source object is selected in Rhino, so the export carries
        /// on with the remaining meshes.
        /// </summary>
        private void ExportMeshToUSD(RhinoDoc doc,
            string layerPath,
            UsdStage usdStage,
            Mesh mesh,
            string materialName,
            Guid meshId,
            List<Point3f> vertices,
            List<Vector3f> normals,
            List<Point2f> uvs,
            List<int> indices,
            Boolean isInstanceable,
            AppLogger exportLogger)
        {
            // Invariant culture keeps '.' as the decimal mark, so 1.5 is written as "1.5" and
            // never "1,5" under locales that use commas.
            var culture = CultureInfo.InvariantCulture;
            var sbVertices = new StringBuilder();
            foreach (var v in vertices)
            {
                // Each coordinate is multiplied by the factor SystemUnitsToCentimeters gives for
                // one unit, so positions use the same scale as the instance translations.
                sbVertices.AppendFormat(culture, "({0}, {1}, {2})",
                v.X * RhinoUnits.SystemUnitsToCentimeters(1.0),
                v.Y * RhinoUnits.SystemUnitsToCentimeters(1.0),
                v.Z * RhinoUnits.SystemUnitsToCentimeters(1.0)
                    );
            }

            var sbNormals = new StringBuilder();
            foreach (var n in normals)
            {
                sbNormals.AppendFormat(culture, "({0}, {1}, {2})", n.X, n.Y, n.Z);
            }

            var sbUVs = new StringBuilder();
            foreach (var uv in uvs)
            {
                sbUVs.AppendFormat(culture, "({0}, {1})", uv.X, uv.Y);
            }

            var sbIndices = new StringBuilder();
            // Face tuples come from mesh.Faces directly. A triangle writes three indices and a
            // quad writes four, so tuples of mixed length can appear; a face that is neither adds
            // nothing.
            foreach (MeshFace face in mesh.Faces)
            {
                if (face.IsTriangle)
                {
                    sbIndices.AppendFormat(culture, "({0}, {1}, {2})", face.A, face.B, face.C);
                }
                else if (face.IsQuad)
                {
                    sbIndices.AppendFormat(culture, "({0}, {1}, {2}, {3})", face.A, face.B, face.C, face.D);
                }
            }


            // Only the string lengths are logged, which keeps the debug output short for large
            // meshes.
            exportLogger.Debug("Creating mesh with the following values: \n" +
                "'layerPath': " + layerPath + "\n" +
                "'materialName': " + materialName + "\n" +
                $"'sbVertices': {sbVertices.Length}" + "\n" +
                $"'sbNormals': {sbNormals.Length}");

            try
            {
                usdStage.CreateMesh(layerPath,
                    materialName, sbVertices.ToString(),
                    sbNormals.ToString(), sbUVs.ToString(),
                    sbIndices.ToString(), isInstanceable);
            }
            catch (Exception e)
            {
                exportLogger.Error(String.Format("Failed to create mesh with GUID: {0}", meshId));
                exportLogger.Error(e.Message);
                // Selecting the failed object gives the user a visible pointer to the geometry
                // that did not export.
                SelectObjectById(doc, meshId);
            }
        }

        /// <summary>
        /// Writes the 16 entries row by row, separated by single spaces with none after the last.
        /// For example, the identity matrix gives "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1".
        /// </summary>
        public string TransformToString(Rhino.Geometry.Transform transform)
        {
            StringBuilder result = new StringBuilder();


            var culture = CultureInfo.InvariantCulture;
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    // Format ensuring dot as the decimal separator
                    result.AppendFormat(culture, "{0}", transform[row, col]);
                    if (row != 3 || col != 3) // Check to avoid adding a space after the last element
                    {
                        result.Append(" ");
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Resolution order: the object's own material index if it is 0 or more, then the layer's
        /// render material, and finally the layer's own name when the layer has no material.
        /// </summary>
        private string GetMaterialName(RhinoObject rhinoObject, RhinoDoc doc)
        {
            string materialName;

            int materialIndex = rhinoObject.Attributes.MaterialIndex;
            if (materialIndex >= 0)
            {
                materialName = doc.Materials[materialIndex].Name;
            }
            else
            {
                int layerIndex = rhinoObject.Attributes.LayerIndex;
                Layer layer = doc.Layers[layerIndex];

                if (layer.RenderMaterialIndex >= 0)
                {
                    materialName = doc.Materials[layer.RenderMaterialIndex].Name;
                }
                else
                {
                    materialName = layer.Name;
                }
            }
            return materialName;
        }


        /// <summary>
        /// Returns true only when the GUID matches a document object, which is then selected and
        /// the views redrawn.
        /// </summary>
        private bool SelectObjectById(RhinoDoc doc, System.Guid objectId)
        {
            RhinoObject obj = doc.Objects.Find(objectId);
            if (obj != null)
            {
                obj.Select(true);
                doc.Views.Redraw();
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Builds the material list that every stage creates. Deleted materials and null names are
        /// skipped, names are sanitized, and the fallback name is appended. Passing through a
        /// HashSet collapses duplicates, including different names that sanitize to the same
        /// string.
        /// </summary>
        public List<string> GetAllMaterialNames(RhinoDoc doc, AppLogger exportLogger)
        {
            exportLogger.Debug("Entered GetAllMaterialNames");

            List<string> materialNames = new List<string>();
            foreach (var material in doc.Materials)
            {
                if (!material.IsDeleted && material.Name != null)
                {
                    string name = IOHandling.sanitizeString(material.Name);
                    materialNames.Add(name);
                }
            }

            materialNames.Add(m_defaultMatName);

            return new List<string>(new HashSet<string>(materialNames));
        }

        private void EnsureUniqueLayerNames(RhinoDoc doc)
        {
            Dictionary<string, int> layerNameCounts = new Dictionary<string, int>();
            var layerTable = doc.Layers;

            for (int i = 0; i < layerTable.Count; i++)
            {
                Layer layer = layerTable[i];
                string originalName = layer.Name;

                if (layerNameCounts.ContainsKey(originalName))
                {

                    layerNameCounts[originalName]++;
                    string newName = string.Format("{0}_{1}", originalName, layerNameCounts[originalName]);

                    layer.Name = newName;
                    layerTable.Modify(layer, layer.Index, true);
                }
                else
                {
                    layerNameCounts[originalName] = 0;
                }
            }
        }

        private List<string> GetAllLayerNames()
        {
            List<string> layerNames = new List<string>();

            var layerTable = RhinoDoc.ActiveDoc.Layers;
            for (int i = 0; i < layerTable.Count; i++)
            {
                Layer layer = layerTable[i];
                if (layer != null)
                {
                    layerNames.Add(layer.Name);
                }
            }

            return layerNames;
        }

        /// <summary>
        /// Walks up the ParentLayerId links to a top-level layer, prepending each parent's
        /// sanitized name. For example, "Bolts" under "Parts" under "Assembly" becomes
        /// "Assembly/Parts/Bolts". A top-level layer returns its own sanitized name.
        /// </summary>
        private string GetFullLayerPath(Layer layer, RhinoDoc doc)
        {
            string fullPath = layer.Name;

            while (layer.ParentLayerId != Guid.Empty)
            {
                layer = doc.Layers.FindId(layer.ParentLayerId);
                fullPath = IOHandling.sanitizePath(layer.Name) + @"/" + IOHandling.sanitizePath(fullPath);
            }

            return IOHandling.sanitizePath(fullPath);
        }

    }

}
