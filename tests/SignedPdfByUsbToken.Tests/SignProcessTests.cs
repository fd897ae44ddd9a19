/*
 * Each test gets its own temporary folder, made in the constructor and removed in Dispose, since
 * xUnit builds a new instance per test. The tests make small PDFs with iTextSharp, run one
 * SignProcess job on them and judge the result by reading the written files back: signature
 * checks, decoded content streams, moved files and helper return values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SignedPdfByUsbToken;
using Xunit;

namespace SignedPdfByUsbToken.Tests
{
    /// <summary>
    /// Runs the library's jobs on files made in a fresh temporary folder. The library splits paths
    /// on backslashes, so the paths handed to it are joined with "\\" (MONO_IOMAP=all maps them).
    /// </summary>
    public class SignProcessTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form keeps runs from sharing a folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "spt" + Guid.NewGuid().ToString("N"));
        private readonly SignProcess sp = new SignProcess();

        public SignProcessTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete also takes the Signed and backup subfolders the jobs create.
            Directory.Delete(dir, true);
        }

        private string MakePdf(string name)
        {
            string path = dir + "\\" + name;
            Document document = new Document();
            PdfWriter.GetInstance(document, new FileStream(path, FileMode.Create));
            document.Open();
            document.Add(new Paragraph("Hello " + name));
            document.Close();
            return path;
        }

        // The self-signed test.pfx stands in for the USB token's certificate.
        private static X509Certificate2 TokenCertificate()
        {
            return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx"), "test");
        }

        private static bool SignatureVerifies(string path)
        {
            PdfReader reader = new PdfReader(path);
            // The check looks up the field named "Signature", so the signing job must give its
            // field that name.
            bool ok = reader.AcroFields.VerifySignature("Signature").Verify();
            reader.Close();
            return ok;
        }

        // The stamped copy is read right away, so signintoPdf must have closed it.
        private string Stamp(string name)
        {
            sp.signintoPdf(MakePdf(name));
            // The stamped copy sits beside the input with "_Signed" added, so "n.pdf" gives
            // dir\n_Signed.pdf.
            return dir + "\\" + Path.GetFileNameWithoutExtension(name) + "_Signed.pdf";
        }

        private static string DecodedStreams(string path)
        {
            PdfReader reader = new PdfReader(path);
            StringBuilder text = new StringBuilder();
            // Object numbers run from 1 up to below XrefSize, and objects that are not streams are
            // skipped.
            for (int i = 1; i < reader.XrefSize; i++)
            {
                PrStream stream = reader.GetPdfObject(i) as PrStream;
                if (stream != null)
                    text.Append(Encoding.GetEncoding(1252).GetString(PdfReader.GetStreamBytes(stream)));
            }
            reader.Close();
            return text.ToString();
        }

        [Fact]
        public void SignintoPdfbyUSBToken_WritesVerifiedSignedCopy_AndSkipsNonPdf()
        {
            string pdf = MakePdf("x.pdf");
            string notPdf = dir + "\\y.pdf";
            // A file named .pdf that holds plain text must give no signed copy.
            File.WriteAllText(notPdf, "not a pdf");

            sp.signintoPdfbyUSBToken(pdf, TokenCertificate());
            sp.signintoPdfbyUSBToken(notPdf, TokenCertificate());

            Assert.True(SignatureVerifies(dir + "\\x_Signed.pdf"));
            // The test reaches this line only if the failing input did not throw.
            Assert.False(File.Exists(dir + "\\y_Signed.pdf"));
        }

        [Fact]
        public void Ky_mangfile_SignsEveryFile_AndCreatesSignedFolder()
        {
            List<string> files = new List<string> { MakePdf("a.pdf"), MakePdf("b.pdf") };

            sp.Ky_mangfile(files, TokenCertificate());

            Assert.True(SignatureVerifies(dir + "\\a_Signed.pdf"));
            Assert.True(SignatureVerifies(dir + "\\b_Signed.pdf"));
            // Signing a list also creates the Signed folder beside the files.
            Assert.True(Directory.Exists(Path.Combine(dir, "Signed")));

            // An empty list must finish without an exception.
            sp.Ky_mangfile(new List<string>(), TokenCertificate());
        }

        [Theory]
        [InlineData(true, "NoteFromTxt")]
        [InlineData(false, "NoteFromOther")]
        public void SignintoPdf_StampsNoteChosenByFlag(bool flag, string expected)
        {
            // sp is never handed tlc, so signintoPdf has to read these values through state that
            // the setters change; true picks the txt note and false picks the other one.
            ThietLapCacBien tlc = new ThietLapCacBien();
            tlc.set_strfiletxt("NoteFromTxt");
            tlc.set_strfilekhac("NoteFromOther");
            tlc.set_bienflag(flag);

            string streams = DecodedStreams(Stamp("n.pdf"));
            // The multiline note draws its second line, the note text, as a string of its own.
            Assert.Contains("(" + expected + ")Tj", streams);
            // The note that was not chosen must appear in no stream.
            Assert.DoesNotContain(flag ? "NoteFromOther" : "NoteFromTxt", streams);
        }

        [Fact]
        public void Dichuyenfilegoc_MovesFilesIntoFolder_AndDichuyenfiledaky_IntoSigned()
        {
            string goc = MakePdf("goc.pdf");
            string backup = dir + "\\goc";
            // The original leaves its place and ends up inside the named folder under the same
            // name.
            sp.dichuyenfilegoc(new List<string> { goc }, backup);
            Assert.False(File.Exists(goc));
            Assert.True(File.Exists(Path.Combine(dir, "goc", "goc.pdf")));

            string signed = MakePdf("k_Signed.pdf");
            // The Signed folder is made first so that the move has a folder to go to.
            Directory.CreateDirectory(Path.Combine(dir, "Signed"));
            sp.dichuyenfiledaky(new List<string> { signed });
            Assert.False(File.Exists(signed));
            Assert.True(File.Exists(Path.Combine(dir, "Signed", "k_Signed.pdf")));
        }

        [Fact]
        public void ReadAllLineTextFile_ReturnsTheLines()
        {
            string path = dir + "\\lines.txt";
            File.WriteAllLines(path, new[] { "one", "two" });

            // The lines come back without their line ends.
            Assert.Equal(new[] { "one", "two" }, sp.ReadAllLineTextFile(path));
        }

        [Fact]
        public void ListFilesInFolder_KeepsPdfAndDoc_AndAddsMatchingSubfolders()
        {
            // The subfolder "old.pdf" has a name that ends like a PDF, while "plain" does not.
            foreach (string name in new[] { "a.pdf", "b.doc", "c.txt", Path.Combine("old.pdf", "d.txt"), Path.Combine("plain", "e.pdf") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, name)));
                File.WriteAllText(Path.Combine(dir, name), name);
            }

            // Dropping the folder path and its separator leaves relative names.
            List<string> found = sp.ListFilesInFolder(dir).Select(f => f.Substring(dir.Length + 1)).ToList();

            // The .txt file at the top is dropped, the whole "old.pdf" subfolder is listed, even
            // its .txt file, and e.pdf under "plain" is not found.
            Assert.Equal(new[] { "a.pdf", "b.doc", Path.Combine("old.pdf", "d.txt") }, found.OrderBy(f => f, StringComparer.Ordinal));
        }

        [Fact]
        public void ByteAndHashHelpers()
        {
            byte[] data = { 0x41, 0x00, 0x42, 0x00 };
            string path = dir + "\\data.bin";
            sp.chuyenmangbytethanhfile(data, path);

            Assert.Equal(data, sp.chuyenfilethanhbyte(path));
            Assert.Equal(data, sp.convertimagetobyte(path));
            // A missing file gives null rather than an exception.
            Assert.Null(sp.chuyenfilethanhbyte(dir + "\\missing.bin"));
            Assert.Equal("AB", sp.chuyenmangbytesangchuoi(data));
            Assert.True(sp.byteCompare(data, new byte[] { 0x41, 0x00, 0x42, 0x00 }));
            // Arrays of different lengths compare false.
            Assert.False(sp.byteCompare(data, new byte[] { 0x41, 0x00 }));

            // This overload takes a path and returns the file's SHA-1 as dash-separated hex pairs;
            // a missing file gives an empty string.
            Assert.Equal(BitConverter.ToString(SHA1.Create().ComputeHash(data)), sp.GetHashCode(path));
            Assert.Equal("", sp.GetHashCode(dir + "\\missing.bin"));
        }

        [Fact]
        public void TachChuoi_SplitsAtLastDot()
        {
            // The split is at the last dot, so "a.b.pdf" gives "pdf" after it and keeps the path
            // and earlier dots before it.
            Assert.Equal("pdf", sp.tach_chuoisau("C:\\x\\a.b.pdf"));
            Assert.Equal("js", sp.tach_chuoisau("a.js"));
            Assert.Equal("C:\\x\\a.b", sp.tach_chuoitruoc("C:\\x\\a.b.pdf"));
            // With no dot the part before it is empty.
            Assert.Equal("", sp.tach_chuoitruoc("nodot"));
        }
    }
}
