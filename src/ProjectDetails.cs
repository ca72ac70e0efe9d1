/*
 * Holds descriptive data for a project: client, scene and model names, model size, chunk size,
 * coordinates, texture lists and material properties. Dispose empties the two texture lists but
 * leaves MaterialProperties and all other values as they are.
 */
using System;
using System.Collections.Generic;

namespace SpacePortRhino7
{
    public class ProjectDetails
    {
        #region General Project Details
        public string ClientName { get; set; }
        public string SceneName { get; set; }
        public string ModelName { get; set; }
        #endregion

        #region Model and Scene Configuration
        public Tuple<double, double> ModelSize { get; set; }
        /// <summary>
        /// Read-only and fixed at one billion, so callers can read it but never change it.
        /// </summary>
        public double max_allowed_scene_size { get; } = 1000000000;
        public int ChunkSize { get; set; }
        #endregion

        #region Geographical Information
        public string Longitude { get; set; }
        public string Latitude { get; set; }
        #endregion

        #region Texture and Material Details
        public List<string> Textures { get; set; }
        public List<string> MissingTextures { get; set; }
        public bool IsGlobalMappingEnabled { get; set; }
        public List<Dictionary<string, string>> MaterialProperties { get; set; }
        #endregion

        #region Other Methods and Utilities
        /// <summary>
        /// The class does not implement IDisposable, so this runs only when called directly.
        /// </summary>
        public void Dispose()
        {
            // The null-conditional skips a list that was never set instead of throwing.
            Textures?.Clear();
            MissingTextures?.Clear();
        }
        #endregion
    }
}
