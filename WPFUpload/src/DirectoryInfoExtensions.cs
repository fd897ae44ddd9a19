using System;
using System.IO;
using System.Linq;

namespace WPFUpload
{
    /// <summary>
    /// The scan of the folder: the files whose extension is the configured file type.
    /// </summary>
    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// The folder's files whose extension equals fileType exactly, ignoring case, so ".pdf"
        /// finds "a.pdf" and "B.PDF" but not "c.pdfx".
        /// </summary>
        public static FileInfo[] GetFilesByExactMatchExtension(this DirectoryInfo dir, string fileType)
        {
            return dir.GetFiles().Where(f => string.Equals(f.Extension, fileType, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// The full paths of the files that GetFilesByExactMatchExtension finds.
        /// </summary>
        public static string[] GetFileType(this DirectoryInfo dir, string fileType)
        {
            return dir.GetFilesByExactMatchExtension(fileType).Select(f => f.FullName).ToArray();
        }
    }
}
