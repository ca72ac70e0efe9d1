using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SpacePortRhino7
{
    public static class IOHandling
    {
        //makes a name safe both as a file name and as a USD prim name: letters, digits and underscores, not starting with a digit
        public static string sanitizeString(string name)
        {
            string sanitized = Regex.Replace((name ?? string.Empty).Trim(), @"[^a-zA-Z0-9_]", "_");
            return sanitized.Length > 0 && char.IsDigit(sanitized[0]) ? "_" + sanitized : sanitized;
        }

        //sanitizes each segment of a /-separated path and keeps the slashes
        public static string sanitizePath(string path)
        {
            return string.Join("/", (path ?? string.Empty).Split('/').Select(segment => segment.Length == 0 ? segment : sanitizeString(segment)));
        }

        //deletes everything inside a directory and keeps the directory itself
        public static void ClearDirectory(string path)
        {
            var directory = new DirectoryInfo(path);
            if (!directory.Exists)
            {
                return;
            }
            foreach (var file in directory.GetFiles())
            {
                file.Delete();
            }
            foreach (var subDirectory in directory.GetDirectories())
            {
                subDirectory.Delete(true);
            }
        }
    }
}
