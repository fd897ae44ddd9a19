/*
 * Builds a uniquely named temporary folder with four files, checks that a ".pdf" scan returns only
 * the two whose extension matches ignoring case, as names and as full paths, and then removes the
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using WPFUpload;
using Xunit;

namespace SignedPdfByUsbToken.Tests
{
    /// <summary>
    /// The program's scan rule: the configured file type matches the extension exactly, ignoring
    /// case.
    /// </summary>
    public class DirectoryInfoExtensionsTests
    {
        [Fact]
        public void Scan_FindsExactExtensionIgnoringCase()
        {
            DirectoryInfo dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scan" + Guid.NewGuid().ToString("N")));
            try
            {
                foreach (string name in new[] { "a.pdf", "B.PDF", "c.pdfx", "d.doc" })
                    File.WriteAllText(Path.Combine(dir.FullName, name), name);

                // Ordinal sorting makes the check independent of the order GetFiles returns, and
                // puts "B.PDF" before "a.pdf" because upper case sorts first.
                Assert.Equal(new[] { "B.PDF", "a.pdf" }, dir.GetFilesByExactMatchExtension(".pdf").Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal(new[] { Path.Combine(dir.FullName, "B.PDF"), Path.Combine(dir.FullName, "a.pdf") }, dir.GetFileType(".pdf").OrderBy(n => n, StringComparer.Ordinal));
            }
            finally
            {
                // The recursive delete in finally runs even when an assertion fails.
                dir.Delete(true);
            }
        }
    }
}
