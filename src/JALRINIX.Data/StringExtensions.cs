using System.IO;

namespace JALRINIX
{
    public static class StringExtensions
    {
        /// <summary>
        /// The path with the separators of this system.
        /// </summary>
        public static string ToStandardPath(this string path)
        {
            // Both separators become this system's; null stays null. On Linux "a\b/c" gives
            // "a/b/c".
            return path?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
