/*
 * Checks texture image files against a maximum pixel dimension and reports which ones exceed it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SpacePortRhino7.Utilities
{
    internal class Image
    {
        // Function to check if any images exceed the maximum allowed dimensions.
        public static (bool anyTooLarge, List<string> tooLargeFiles) AnyImagesTooLarge(List<string> textureFiles)
        {
            var tooLargeFiles = new List<string>();
            var anyTooLarge = false;
            // An image fails when either its width or its height is strictly greater than this
            // limit, so one side over the limit is enough.
            var maxDimension = Resolutions._16K;
            foreach (var filePath in textureFiles)
            {
                try
                {
                    // The using disposes the loaded image, releasing the file once its size has
                    // been read.
                    using (var image = System.Drawing.Image.FromFile(filePath))
                    {
                        if (image.Width > maxDimension || image.Height > maxDimension)
                        {
                            tooLargeFiles.Add(filePath);
                            anyTooLarge = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Files that can't be opened or decoded are logged to the console and left out
                    // of the result, so they never count as too large.
                    Console.WriteLine($"Error processing {filePath}: {ex.Message}");
                }
            }
            return (anyTooLarge, tooLargeFiles);
        }
    }
}
