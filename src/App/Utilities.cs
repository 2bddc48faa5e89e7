/*
 * Small static helpers for mode names, text tags and file deletion.
 */
using System.IO;

using SolidFramework.Plumbing;

namespace BelsaTra.App
{
    public static class Utilities
    {
        /// <summary>
        /// PdfA_3B gives "PDF/A-3b".
        /// </summary>
        public static string ValidationModeToString(ValidationMode mode)
        {
            // The first five characters of the enum name are dropped and the rest lowercased:
            // PdfA_2U gives "PDF/A-2u".
            return "PDF/A-" + mode.ToString().Substring("PdfA_".Length).ToLowerInvariant();
        }

        public static string ProcessResourceTags(string text, string productName)
        {
            return text.Replace("[ProductName]", productName);
        }

        public static void FileDelete(string path)
        {
            File.Delete(path);
        }
    }
}
