/*
 * Batch-signs PDF files. Ky_mangfile runs signintoPdfbyUSBToken on each path in a list; each call
 * writes a detached CMS signature, made with a certificate's private key, into a sibling file
 * ending in _Signed.pdf, and Ky_mangfile then makes a Signed folder next to the first file.
 * ListFilesInFolder gathers candidate paths, while dichuyenfilegoc and dichuyenfiledaky move
 * original and signed files into other folders. signintoPdf instead stamps a flattened text box
 * whose wording comes from the static settings in ThietLapCacBien. The other methods are file,
 * byte and string helpers, several of which swallow exceptions and return an empty or null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.xml;
using iTextSharp.text.pdf;
using Org.BouncyCastle.X509;
using iTextSharp.text.html.simpleparser;
using simpleParser = iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf.security;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;

namespace SignedPdfByUsbToken
{
    public class SignProcess
    {
        /// <summary>
        /// Compares SHA-256 digests of the two arrays rather than the bytes themselves, so equal
        /// content gives true whatever the array identity.
        /// </summary>
        public bool byteCompare(Byte[] picbyte, byte[] picbyte2)
        {
            var hasher = new SHA256Managed();
            var picbyteHash = hasher.ComputeHash(picbyte);
            var picbyteHash2 = hasher.ComputeHash(picbyte2);


            return picbyteHash.SequenceEqual(picbyteHash2);
        }
        public string chuyenmangbytesangchuoi(Byte[] picbyte)
        {
            string s2 = "";
            try
            {

                // Decodes the bytes as UTF-16 little-endian; on any exception the empty string is
                // returned.
                s2 = Encoding.Unicode.GetString(picbyte);
               
            }
            catch (Exception ex)
            {
            }

            return s2;

        }
        /// <summary>
        /// Reads the whole file in one Read call; unlike chuyenfilethanhbyte, exceptions here reach
        /// the caller.
        /// </summary>
        public Byte[] convertimagetobyte(string pathfile)
        {
            Byte[] b = null;
            FileStream fs = new FileStream(pathfile, FileMode.Open, FileAccess.Read);
            b = new Byte[fs.Length];
            fs.Read(b, 0, Convert.ToInt32(fs.Length));
            fs.Close();
            return b;
        }
        public string GetHashCode(string FilePath)
        {
            try
            {

                FileStream fs = new FileStream(FilePath, FileMode.Open);
                // The parameterless Create gives the platform's default hash algorithm, so the
                // digest length follows that default.
                HashAlgorithm hashAlgor = HashAlgorithm.Create();

                // BitConverter.ToString gives uppercase hex pairs joined by hyphens, such as
                // "0A-1B-…"; any failure yields the empty string instead.
                string chuoibam = BitConverter.ToString(
                             hashAlgor.ComputeHash(fs));
                fs.Close();
                return chuoibam;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }
        public void chuyenmangbytethanhfile(Byte[] buffer, string tenfile)
        {
            // FileMode.Create truncates an existing file, so the buffer replaces earlier content.
            FileStream fs = new FileStream(tenfile, FileMode.Create,
               FileAccess.ReadWrite);
            BinaryWriter rw = new BinaryWriter(fs);
            rw.Write(buffer);
            rw.Close();
        }

        public Byte[] chuyenfilethanhbyte(string tenfile)
        {
            Byte[] b = null;
            try
            {
                // If the file cannot be opened or read, the exception is swallowed and null is
                // returned.
                FileStream fs = new FileStream(tenfile, FileMode.Open, FileAccess.Read);

                b = new Byte[fs.Length];
                fs.Read(b, 0, Convert.ToInt32(fs.Length));
                fs.Close();
                
            }
            catch (Exception ex)
            {
            }

            return b;
        }
        public string[] ReadAllLineTextFile(string pathfile)
        {
            string[] arrText = null;
            arrText = File.ReadAllLines(pathfile); //Read All Text Line
            return arrText;
           
        }
        public string tach_chuoisau(string s)
        {
            string chuoisau = "";
            try
            {
                int index = s.LastIndexOf(".");
                 // Takes everything after the last dot, so "a.pdf" gives "pdf" and "a.js" gives "js".
                 chuoisau = s.Substring(index+1);
            }
            catch (Exception ex)
            {
            }
            return chuoisau;
        }
        public string tach_chuoitruoc(string s)
        {
            string chuoitruoc = "";
            try
            {
                // Without a dot, index is -1 and Remove throws, so the method returns "":
                // "C:\in\a.pdf" gives "C:\in\a", but "C:\in\a" gives "".
                int index = s.LastIndexOf(".");
                chuoitruoc = s.Remove(index);
            }
            catch (Exception ex)
            {
            }
            return chuoitruoc;
        }

        public void signintoPdf(string pathfile) 
        {
            FileStream file = null;
            try 
            {
				// The settings live in static fields, so this fresh instance sees values set
				// through any other instance.
				ThietLapCacBien tlc = new ThietLapCacBien();
                string pathsignedfile;
                string pathsignedfile1;

                PdfReader reader = new PdfReader(pathfile);
                pathsignedfile1 = tach_chuoitruoc(pathfile);
                // For "C:\in\a.pdf" the output is "C:\in\a_Signed.pdf"; a path without a dot gives
                // just "_Signed.pdf".
                pathsignedfile = pathsignedfile1 + "_Signed.pdf";
				file = new FileStream(pathsignedfile, FileMode.Create, FileAccess.Write);
                PdfStamper stamper = new PdfStamper(reader, file);


                // Uses the current culture's date and time format.
                string t = Convert.ToString(DateTime.Now);

				string strdata;
				// The flag chooses which of the two stored strings is shown as the second line of
				// the box.
				if (tlc.get_bienflag())
					strdata = "Signed by Jane Roe" + System.Environment.NewLine + tlc.get_strfiletxt() + System.Environment.NewLine + t + System.Environment.NewLine + "PublicKey: ";
				else
					strdata = "Signed by Jane Roe" + System.Environment.NewLine + tlc.get_strfilekhac() + System.Environment.NewLine + t + System.Environment.NewLine + "PublicKey: ";

				// The box lies near the top right corner of page 1, spanning x from 500 to 590 and
				// y from 740 to 820 in PDF points.
				TextField textField = new TextField(stamper.Writer, new iTextSharp.text.Rectangle(500, 820, 590, 740), "more text");

				textField.Visibility = TextField.VISIBLE_BUT_DOES_NOT_PRINT;
				textField.Options = TextField.MULTILINE;
				textField.BackgroundColor = iTextSharp.text.BaseColor.White;
				textField.BorderColor = iTextSharp.text.BaseColor.Red;
				textField.TextColor = iTextSharp.text.BaseColor.Blue;
				textField.Text = strdata;

				PdfFormField pdfformfield = textField.GetTextField();

				stamper.AddAnnotation(pdfformfield, 1);
				// Flattening turns the field into fixed page content, so the text can no longer be
				// edited as a form field.
				stamper.FormFlattening = true;
				stamper.Close();

            }
            catch (Exception ex)
            {
                 // Every failure, whatever its cause, prints this same message and no output is
                 // reported to the caller.
                 Console.Write("File is protected by pass or is locked.");
            }
            finally
            {
                // PdfStamper.Close leaves the output stream open, so it is closed here, also after
                // a failure.
                if (file != null)
                    file.Close();
            }
		
		}

        public void signintoPdfbyUSBToken(string pathfile, X509Certificate2 cert)
        {
            FileStream file = null;
            try
            {
                string pathsignedfile;
                string pathsignedfile1;
                pathsignedfile1 = tach_chuoitruoc(pathfile);
                pathsignedfile = pathsignedfile1 + "_Signed.pdf";

                PdfReader reader = new PdfReader(pathfile);

                X509CertificateParser cp = new X509CertificateParser();


                // The chain holds only the signer's own certificate, converted to the BouncyCastle
                // type that iText requires.
                Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(cert.RawData) };

                // Signing goes through the certificate's private key with a SHA-256 digest, so the
                // certificate must carry an accessible private key.
                IExternalSignature externalsignature = new X509Certificate2Signature(cert, "SHA-256");


                file = new FileStream(pathsignedfile, FileMode.Create);

                // The '\0' keeps the input's PDF version.
                PdfStamper stamp = PdfStamper.CreateSignature(reader, file, '\0');

                PdfSignatureAppearance signatureappearance = stamp.SignatureAppearance;
                iTextSharp.text.Rectangle rectangle = new iTextSharp.text.Rectangle(500,820, 590, 740);
                rectangle.BackgroundColor = iTextSharp.text.BaseColor.Red;

                signatureappearance.SetVisibleSignature(rectangle, 1, "Signature");
                // Description rendering shows only the generated signer text in the box.
                signatureappearance.Render = PdfSignatureAppearance.SignatureRender.Description;

                // The nulls leave out CRL, OCSP and timestamp data, and a size of 0 lets iText
                // estimate the space reserved for the signature.
                MakeSignature.SignDetached(signatureappearance, externalsignature, chain, null, null, null, 0, CryptoStandard.Cms);



            }
            catch (Exception ex)
            {
                Console.Write("File is protected by pass or is locked.");
            }
            finally
            {
                // Signing leaves the output stream open, so it is closed here, also after a failure.
                if (file != null)
                    file.Close();
            }
        }
        public List<string> ListFilesInFolder(string sPath)
        {
            List<string> mang = new List<string>();
            try
            {
                string extension1 = ".doc";
                string extension2 = ".pdf";
                //Files in directory
                foreach (string f in Directory.GetFiles(sPath).Where(
                          f => f.Contains(extension1) || f.Contains(extension2)))
                {
                    mang.Add(f);
                }
                //Files in sub directory
                foreach (string d in Directory.GetDirectories(sPath).
                          Where(f => f.Contains(extension1) || f.Contains(extension2)))
                {
                    mang.AddRange(ListFilesInFolder(d));
                }
            }
            catch (Exception ex)
            {
                // On an error the message is printed and the files collected so far are returned.
                Console.Write(ex.Message);
            }
            return mang;

        }
        public void dichuyenfilegoc(List<string> mang_filegoc, string pathFolder)
        {
           
            if (!Directory.Exists(pathFolder))
            {
                Directory.CreateDirectory(pathFolder);
                for (int i = 0; i < mang_filegoc.Count; i++)
                {
                    string pathfile = mang_filegoc[i].ToString();
                    // The slice keeps the leading backslash, so "C:\in\a.pdf" moved to "C:\out"
                    // lands at "C:\out\a.pdf".
                    string filename = pathfile.Substring(pathfile.LastIndexOf("\\"));
                    string pathnew = pathFolder + filename;
                    // File.Move throws if the target exists, and nothing here catches it, so later
                    // files in the list stay unmoved.
                    File.Move(mang_filegoc[i].ToString(), pathnew);
                }
            }
            else
                for (int i = 0; i < mang_filegoc.Count; i++)
                {
                    string pathfile = mang_filegoc[i].ToString();
                    string filename = pathfile.Substring(pathfile.LastIndexOf("\\"));
                    string pathnew = pathFolder + filename;
                    File.Move(mang_filegoc[i].ToString(), pathnew);
                }
        }
        public void dichuyenfiledaky(List<string> mang_signedfile)
        {
             for (int i = 0; i < mang_signedfile.Count; i++)
                {
                    string filename = mang_signedfile[i].ToString();
                    // For "C:\in\a_Signed.pdf", namefile is "\a_Signed.pdf" and s1 is "C:\in\",
                    // giving "C:\in\Signed\a_Signed.pdf".
                    string namefile = filename.Substring(filename.LastIndexOf("\\"));
                    int lengthname = filename.Length;
                    int startnamefile = filename.LastIndexOf("\\")+1;
                    string s1=filename.Remove(startnamefile,lengthname-startnamefile);
                    string namenew = s1+"Signed"+namefile;
                    // Each file's own directory must already hold a Signed folder; Ky_mangfile
                    // creates one only beside the first file.
                    File.Move(mang_signedfile[i].ToString(), namenew);
                }
        }

        public void Ky_mangfile(List<string> mang_file, X509Certificate2 cert)
        {
            for (int i = 0; i < mang_file.Count; i++)
            {
                // A failed file is reported by signintoPdfbyUSBToken and the loop goes on with the
                // next one.
                signintoPdfbyUSBToken(mang_file[i].ToString(), cert);
            }

            // An empty list signs nothing and names no folder.
            if (mang_file.Count == 0)
                return;
            string pathfolder = mang_file[0].ToString();
            int lengthname = pathfolder.Length;
            int startnamefile = pathfolder.LastIndexOf("\\") + 1;
            string s1 = pathfolder.Remove(startnamefile, lengthname - startnamefile);
            // The folder is derived from the first path only, so files from other directories get
            // no folder made here.
            string pathtoSigned = s1 + "\\Signed";

            if (!Directory.Exists(pathtoSigned))
            {
                Directory.CreateDirectory(pathtoSigned);
            }

        }
    }
}
