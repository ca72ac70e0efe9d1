/*
 * Builds the export package for a Rhino document and uploads it. saveUsdFile writes MaterialX
 * files, lets the converter prepare USD files under the layers directory, then merges them into a
 * master stage that is saved, optimized and saved again on a worker thread. The zip, JSON and
 * Rhino-file helpers write the remaining pieces to paths held in ExportSettings. saveFinalZip
 * bundles those pieces, so it must run after the helpers have produced their files.
 * saveProjectInfoJson clears MaterialProperties, so saveMaterialsJson has to run first, and
 * UploadSceneFilesAsync then sends the final zip to the scene chosen in SFApi.
 */
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Serilog;
using SpacePortRhino7.Utilities;
using Valvavex;
using Valvavex.Usd;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Display;

namespace SpacePortRhino7
{
    public class SFExport
    {
        /// <summary>
        /// Writes the whole active document to a fresh temp file first and only then replaces the
        /// target, so an existing file at RhinoFilePath is removed only after the new copy exists;
        /// File.Move throws if the target is still there, hence the delete.
        /// </summary>
        public static void saveRhinoFile(ExportSettings exportSettings)
        {
            string tempRhinoFilePath = Path.GetTempFileName();
            RhinoDoc.ActiveDoc.WriteFile(tempRhinoFilePath, new Rhino.FileIO.FileWriteOptions { WriteSelectedObjectsOnly = false });
            if (File.Exists(exportSettings.RhinoFilePath))
            {
                File.Delete(exportSettings.RhinoFilePath);
            }
            File.Move(tempRhinoFilePath, exportSettings.RhinoFilePath);
        }

        /// <summary>
        /// Runs on the caller's thread through the first MaterialX pass, then does the USD work
        /// inside Task.Run; afterwards InvokeOnUiThread makes sure the progress meter is hidden on
        /// Rhino's UI thread, whichever thread resumes after the await.
        /// </summary>
        public static async Task saveUsdFile(
            string modelName,
            ExportSettings exportSettings,
            RhinoDoc doc,
            bool useInstances,
            List<SFMaterial> sfMaterials,
            AppLogger exportLogger
        )
        {
            exportLogger.Debug("Entered saveUsdFile function");
            
            // Fixed scale of 0.01 metres per unit, passed both to object preparation and to the
            // master stage; it is not read from the document's unit settings.
            var metresPerUnit = 0.01;
            exportLogger.Debug("Successfully opened the Usd file " + exportSettings.UsdFilePath);
            var objectProcessor = new RhinoToUsdConverter();
            // Material names are gathered here, before the background task, and later handed to
            // CreateMaterials on the master stage.
            var materialNames = objectProcessor.GetAllMaterialNames(doc, exportLogger);
            exportLogger.Information("Collected all material names and added them to the usd file");
            Valvavex.Usd.Materials materialX_exporter = new Valvavex.Usd.Materials();
            string MaterialXDirectory = exportSettings.USDLayersDirectory + "/Materials";

            // This first MaterialX set goes under the layers directory; a second set from the same
            // materials is written under SfDirectory inside the task.
            CreateMaterialXFiles(sfMaterials, MaterialXDirectory, materialX_exporter, exportLogger);
            await Task.Run(() =>
            {
                objectProcessor.PrepareObjectsForExport(doc, exportSettings, metresPerUnit, modelName, useInstances, exportLogger);
                // Collected only after PrepareObjectsForExport has returned, so any .usd files it
                // leaves under the layers directory are picked up.
                var usdFiles = GetUsdFiles(exportSettings.USDLayersDirectory);

                Materials materialX_exporter_two = new Valvavex.Usd.Materials();
                string MaterialXDirectory_two = exportSettings.SfDirectory + "/Materials";
                CreateMaterialXFiles(sfMaterials, MaterialXDirectory_two, materialX_exporter_two, exportLogger);

                Valvavex.Usd.UsdStage usdStage = new Valvavex.Usd.UsdStage();
                exportLogger.Debug("Creating master usd file with a model name of " + modelName);
                // The order on the stage matters: it is created at UsdFilePath, given the material
                // names, and then the collected files are merged into it before the first save.
                usdStage.CreateNewStage(metresPerUnit, exportSettings.UsdFilePath, modelName);
                usdStage.CreateMaterials(materialNames);
                exportLogger.Debug("Merging USD Files");
                usdStage.MergeUsdFiles(usdFiles);
                usdStage.SaveStage();
                // Blocks the worker thread, not the UI thread, for ten seconds between the first
                // save and optimization.
                Thread.Sleep(10000);
                exportLogger.Information("Optimizing USD");
                usdStage.OptimizeStage();
                exportLogger.Debug("Optimization complete");
                usdStage.SaveStage();
                exportLogger.Debug("Save complete");
                // Unloads the stage once the optimized version has been saved; it is not used
                // again after this.
                usdStage.UnloadStage();
                exportLogger.Debug("Unload complete");
            });
            RhinoApp.InvokeOnUiThread(new Action(() => { StatusBar.HideProgressMeter(); }));
        }

        /// <summary>
        /// Stops the watch first so the reading no longer grows. Example: 1 h 2 min 5 s elapsed
        /// logs "&lt;message&gt; took 01:02:05 (hh:mm:ss)".
        /// </summary>
        private static void stopTimer(Stopwatch stopwatch, string message, AppLogger exportLogger)
        {
            stopwatch.Stop();
            var elapsed = stopwatch.Elapsed;
            string formattedTime = $"{elapsed.Hours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
            exportLogger.Information(message + " took " + formattedTime + " (hh:mm:ss)");
        }

        /// <summary>
        /// Searches the folder and all its subfolders for files matching *.usd. On an IOException,
        /// which includes a missing directory, the error goes to the console and an empty list is
        /// returned, so the merge gets no files; other exception types propagate.
        /// </summary>
        private static List<string> GetUsdFiles(string folderPath)
        {
            var usdFiles = new List<string>();

            try
            {
                var files = Directory.GetFiles(folderPath, "*.usd", SearchOption.AllDirectories);
                usdFiles.AddRange(files);
            }
            catch (IOException ex)
            {
                Console.WriteLine("An IO exception has been thrown!");
                Console.WriteLine(ex.ToString());
            }

            return usdFiles;
        }

        /// <summary>
        /// For each material, copies every texture that is set and present on disk into
        /// &lt;MaterialXDirectory&gt;/Textures, overwriting same-named files. It then passes paths
        /// relative to MaterialXDirectory, such as "Textures/wood.png", to CreateMaterialX, and a
        /// texture that is empty or absent is passed as "". File.Copy throws if the Textures folder
        /// doesn't exist, so it must be there beforehand.
        /// </summary>
        private static void CreateMaterialXFiles(List<SFMaterial> sfMaterials, string MaterialXDirectory, Materials materialX_exporter, AppLogger exportLogger)
        {
            var txtrDir = Path.Combine(MaterialXDirectory, "Textures");
            foreach (var material in sfMaterials)
            {
                string pbrBaseTexturePath = "";
                string pbrRoughnessTexturePath = "";
                string pbrMetallicTexturePath = "";
                string bumpTexturePath = "";
                string opacityTexturePath = "";

                if (material.PbrBaseColorTexturePath != "" &&
                    File.Exists(material.PbrBaseColorTexturePath))
                {
                    // Only the file name is kept, so textures with the same name from different
                    // source folders end up as one file, whichever was copied last.
                    string baseColorTargetFilePath = Path.Combine(txtrDir, Path.GetFileName(material.PbrBaseColorTexturePath));
                    File.Copy(material.PbrBaseColorTexturePath, baseColorTargetFilePath, true);
                    pbrBaseTexturePath = "Textures/" + Path.GetFileName(material.PbrBaseColorTexturePath);
                }

                if (material.PbrRoughnessTexturePath != "" &&
                    File.Exists(material.PbrRoughnessTexturePath))
                {
                    string roughnessTargetFilePath = Path.Combine(txtrDir, Path.GetFileName(material.PbrRoughnessTexturePath));
                    File.Copy(material.PbrRoughnessTexturePath, roughnessTargetFilePath, true);
                    pbrRoughnessTexturePath = "Textures/" + Path.GetFileName(material.PbrRoughnessTexturePath);
                }

                if (material.PbrMetallicTexturePath != "" &&
                    File.Exists(material.PbrMetallicTexturePath))
                {
                    string metallicTargetFilePath = Path.Combine(txtrDir, Path.GetFileName(material.PbrMetallicTexturePath));
                    File.Copy(material.PbrMetallicTexturePath, metallicTargetFilePath, true);
                    pbrMetallicTexturePath = "Textures/" + Path.GetFileName(material.PbrMetallicTexturePath);
                }

                if (material.BumpTexturePath != "" &&
                    File.Exists(material.BumpTexturePath))
                {
                    string bumpTargetFilePath = Path.Combine(txtrDir, Path.GetFileName(material.BumpTexturePath));
                    File.Copy(material.BumpTexturePath, bumpTargetFilePath, true);
                    bumpTexturePath = "Textures/" + Path.GetFileName(material.BumpTexturePath);
                }

                if (material.OpacityTexturePath != "" &&
                    File.Exists(material.OpacityTexturePath))
                {
                    string opacityTargetFilePath = Path.Combine(txtrDir, Path.GetFileName(material.OpacityTexturePath));
                    File.Copy(material.OpacityTexturePath, opacityTargetFilePath, true);
                    opacityTexturePath = "Textures/" + Path.GetFileName(material.OpacityTexturePath);
                }

                if (material.PbrDisplacementTexturePath != "" &&
                    File.Exists(material.PbrDisplacementTexturePath))
                {
                    string displacementTargetFilePath = Path.Combine(txtrDir, Path.GetFileName(material.PbrDisplacementTexturePath));
                    File.Copy(material.PbrDisplacementTexturePath, displacementTargetFilePath, true);
                }

                exportLogger.Debug("Creating MaterialX file for " + material.Name);
                exportLogger.Debug("PbrBaseColorTexturePath: " + material.PbrBaseColorTexturePath);
                exportLogger.Debug("PbrRoughnessTexturePath: " + pbrBaseTexturePath);

                // The colour goes as an RGBA float array and each texture scale as {u, v, 1}; if
                // any of these five scale arrays is null, its AsFloat call throws before the file
                // is written. The bump texture's scale is passed as the normal scale.
                materialX_exporter.CreateMaterialX(MaterialXDirectory, material.Name, pbrBaseTexturePath,
                    pbrRoughnessTexturePath, pbrMetallicTexturePath, bumpTexturePath, opacityTexturePath,
                    material.PbrBaseColorAsFloat(),
                    (float)material.PbrMetallic, (float)material.PbrRoughness, 
                    material.PbrBaseColorTextureScaleAsFloat(),
                    material.PbrRoughnessTextureScaleAsFloat(),
                    material.PbrMetallicTextureScaleAsFloat(),
                    material.PbrNormalTextureScaleAsFloat(),
                    material.PbrOpacityTextureScaleAsFloat()
                    );
            }
        }

        /// <summary>
        /// Flattens all texture files into the zip root by file name; FileMode.Create overwrites an
        /// existing archive. Any failure is reported to the console and rethrown, so the caller
        /// stops.
        /// </summary>
        public static void zipTextures(ExportSettings exportSettings, ProjectDetails projectDetails)
        {
            try
            {
                using (ZipArchive zip = new ZipArchive(File.Open(exportSettings.TexturesZipFilePath, FileMode.Create), ZipArchiveMode.Create))
                {
                    foreach (var textureFile in projectDetails.Textures)
                    {
                        zip.CreateEntryFromFile(textureFile, Path.GetFileName(textureFile));
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error creating zip: " + e.Message);
                throw; //an archive that is missing files is not uploaded
            }
        }

        /// <summary>
        /// Keeps the folder structure: each entry is named by its path relative to
        /// MaterialXDirectory, e.g. "Textures/wood.png". ZipFile.Open in Create mode creates the
        /// file new, so it throws if an archive already exists at MaterialsZipFilePath.
        /// </summary>
        public static void zipMaterialXFiles(ExportSettings exportSettings)
        {
            var filePaths = Directory.GetFiles(exportSettings.MaterialXDirectory, "*", SearchOption.AllDirectories);
            using (ZipArchive archive = ZipFile.Open(exportSettings.MaterialsZipFilePath, ZipArchiveMode.Create))
            {
                foreach (var file in filePaths)
                {
                    archive.CreateEntryFromFile(file, GetRelativePath(exportSettings.MaterialXDirectory, file));
                }
            }
        }

        /// <summary>
        /// The USD file, the textures and materials zips, both JSON files and the log are always
        /// added and throw if absent. The instances file and the Rhino file are added only when
        /// their flag is set and the file exists, and every entry sits at the archive root.
        /// </summary>
        public static void saveFinalZip(ExportSettings exportSettings, ProjectDetails projectDetails, bool saveRhinoFile, bool useInstancing)
        {
            try
            {
                using (ZipArchive zip = new ZipArchive(File.Open(exportSettings.FinalZipFilePath, FileMode.Create), ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(exportSettings.UsdFilePath, Path.GetFileName(exportSettings.UsdFilePath));
                    if (useInstancing && File.Exists(exportSettings.usdInstancesFilePath))
                    {
                        zip.CreateEntryFromFile(exportSettings.usdInstancesFilePath, Path.GetFileName(exportSettings.usdInstancesFilePath));
                    }
                    if (saveRhinoFile && File.Exists(exportSettings.RhinoFilePath))
                    {
                        zip.CreateEntryFromFile(exportSettings.RhinoFilePath, Path.GetFileName(exportSettings.RhinoFilePath));
                    }
                    zip.CreateEntryFromFile(exportSettings.TexturesZipFilePath, Path.GetFileName(exportSettings.TexturesZipFilePath));
                    zip.CreateEntryFromFile(exportSettings.MaterialsZipFilePath, Path.GetFileName(exportSettings.MaterialsZipFilePath));
                    zip.CreateEntryFromFile(exportSettings.MaterialsJsonPath, Path.GetFileName(exportSettings.MaterialsJsonPath));
                    zip.CreateEntryFromFile(exportSettings.project_json_path, Path.GetFileName(exportSettings.project_json_path));
                    // The log entry is named with export_log_name rather than the file name of
                    // export_log_path.
                    zip.CreateEntryFromFile(exportSettings.export_log_path, exportSettings.export_log_name);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error creating zip: " + e.Message);
                throw; //an archive that is missing files is not uploaded
            }
        }

        /// <summary>
        /// Example: base C:\out\Materials and file C:\out\Materials\Textures\a b.png give
        /// "Textures/a%20b.png" from MakeRelativeUri, unescaped to "Textures/a b.png" with forward
        /// slashes.
        /// </summary>
        public static string GetRelativePath(string filesBasePath, string filePath)
        {
            Uri pathUri = new Uri(filePath);
            Uri folderUri = new Uri(filesBasePath.TrimEnd('/', '\\') + Path.DirectorySeparatorChar); //a folder's uri ends in a separator
            return Uri.UnescapeDataString(folderUri.MakeRelativeUri(pathUri).ToString());
        }

        /// <summary>
        /// Writes {"materials": [...]} unindented, overwriting any existing file.
        /// </summary>
        public static void saveMaterialsJson(ExportSettings exportSettings, ProjectDetails projectDetails)
        {
            using (StreamWriter writer = new StreamWriter(exportSettings.MaterialsJsonPath))
            {
                var serializedList = JsonConvert.SerializeObject(new
                {
                    materials = projectDetails.MaterialProperties
                });
                writer.Write(serializedList);
            }
        }

        /// <summary>
        /// Sets MaterialProperties to null on the caller's object before serializing, so the
        /// materials stay out of the project JSON (the property appears as null) and the object has
        /// lost them afterwards; saveMaterialsJson must therefore run before this.
        /// </summary>
        public static void saveProjectInfoJson(ExportSettings exportSettings, ProjectDetails projectDetails)
        {  
            projectDetails.MaterialProperties = null;
            using (StreamWriter writer = new StreamWriter(exportSettings.project_json_path))
            {
                var serializedList = JsonConvert.SerializeObject(projectDetails, Formatting.Indented);
                writer.Write(serializedList);
            }
        }

        /// <summary>
        /// Uploads only the final zip, under FinalZipFileName, to the scene id that SFApi reports
        /// as chosen.
        /// </summary>
        public static async Task UploadSceneFilesAsync(ExportSettings exportSettings, ProjectDetails projectDetails, SFApi sfApi, AppLogger exportLogger)
        {
            await UploadFileAsync(sfApi.GetChosenSceneId(), exportSettings.FinalZipFilePath, exportSettings.FinalZipFileName, "application/zip", sfApi, exportLogger);
        }

        /// <summary>
        /// Reads the file length up front and passes it with the open stream. A null response is
        /// turned into an HttpRequestException, which, like any other exception, is caught below;
        /// the path and message go to the command line and it is rethrown, so a null response
        /// prints two lines.
        /// </summary>
        private static async Task UploadFileAsync(int sceneId, string filePath, string fileName, string mimeType, SFApi sfApi, AppLogger exportLogger)
        {
            try
            {
                // The stream stays open until the upload task completes, because the await is
                // inside the using.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    var fileSize = fileStream.Length;
                    var response = await sfApi.UploadSceneFileAsync(sceneId, fileStream, fileName, mimeType, fileSize);

                    if (response != null)
                    {
                        exportLogger.Information("The Model has been uploaded successfully!");
                    }
                    else
                    {
                        RhinoApp.WriteLine("The Model has failed to upload. Please check connection.");
                        throw new HttpRequestException("The Model has failed to upload. Please check connection.");
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"An exception occurred while accessing the file '{filePath}': {ex.Message}");
                throw;
            }
        }
    }
}
