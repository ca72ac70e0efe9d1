/*
 * Derives every folder and file path of one export, in the constructor, from the client, scene and
 * model names of a ProjectDetails, under the common application data folder. The properties are
 * read-only afterwards, so another project needs a new instance. Nothing here creates a folder or
 * a file; the class only combines strings.
 */
using System;
using System.IO;

namespace SpacePortRhino7
{
    //every folder, file path and file name of one export: <CommonApplicationData>/ValvaVex/<client>/<scene>/<model>
    public class ExportSettings
    {
        public ExportSettings(ProjectDetails projectDetails)
        {
            // Names are used exactly as given. For client A, scene B and model Chair, the folder
            // ends in ValvaVex, A, B, Chair, joined with the platform's separator. A null name
            // makes Path.Combine throw.
            SfDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ValvaVex", projectDetails.ClientName, projectDetails.SceneName, projectDetails.ModelName);
            USDLayersDirectory = Path.Combine(SfDirectory, "USDLayers");
            MaterialXDirectory = Path.Combine(SfDirectory, "Materials");
            UsdFilePath = Path.Combine(SfDirectory, "SF_Export.usd");
            UsdInstancesFileName = "SF_Export_Instances.usd";
            usdInstancesFilePath = Path.Combine(SfDirectory, UsdInstancesFileName);
            // The model name is used twice in the same folder: model Chair gives Chair.3dm here
            // and Chair.zip as FinalZipFileName below.
            RhinoFilePath = Path.Combine(SfDirectory, projectDetails.ModelName + ".3dm");
            TexturesZipFilePath = Path.Combine(SfDirectory, "Textures.zip");
            MaterialsZipFilePath = Path.Combine(SfDirectory, "Materials.zip");
            MaterialsJsonPath = Path.Combine(SfDirectory, "materials.json");
            project_json_path = Path.Combine(SfDirectory, "project.json");
            FinalZipFileName = projectDetails.ModelName + ".zip";
            FinalZipFilePath = Path.Combine(SfDirectory, FinalZipFileName);
            export_log_name = "export_log.txt";
            export_log_path = Path.Combine(SfDirectory, export_log_name);
        }

        public string SfDirectory { get; }
        public string USDLayersDirectory { get; }
        public string MaterialXDirectory { get; }
        public string UsdFilePath { get; }
        public string UsdInstancesFileName { get; }
        public string usdInstancesFilePath { get; }
        public string RhinoFilePath { get; }
        public string TexturesZipFilePath { get; }
        public string MaterialsZipFilePath { get; }
        public string MaterialsJsonPath { get; }
        public string project_json_path { get; }
        public string FinalZipFileName { get; }
        public string FinalZipFilePath { get; }
        public string export_log_name { get; }
        public string export_log_path { get; }
    }
}
