using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using SignedPdfByUsbToken;

namespace SignFolderExample
{
    /// <summary>
    /// Signs every PDF of a folder with a .pfx certificate (standing in for the USB token) and
    /// moves the signed copies into "Signed", or stamps a note into each PDF of the folder.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 3)
            {
                Console.WriteLine("Usage: SignFolderExample <folder> <file.pfx> <password>");
                Console.WriteLine("       SignFolderExample <folder> <note text>");
                return 1;
            }
            string folder = args[0].TrimEnd('\\', '/');
            // The library splits paths on backslashes, so each path is joined with one.
            List<string> files = Directory.GetFiles(folder, "*.pdf")
                .Select(f => folder + "\\" + Path.GetFileName(f)).ToList();
            SignProcess sp = new SignProcess();

            if (args.Length == 3)
            {
                X509Certificate2 cert = new X509Certificate2(args[1], args[2]);
                sp.Ky_mangfile(files, cert);
                sp.dichuyenfiledaky(files.Select(f => sp.tach_chuoitruoc(f) + "_Signed.pdf").Where(File.Exists).ToList());
                Console.WriteLine("Signed {0} files into {1}", files.Count, Path.Combine(folder, "Signed"));
            }
            else
            {
                ThietLapCacBien tlc = new ThietLapCacBien();
                tlc.set_strfiletxt(args[1]);
                tlc.set_bienflag(true);
                foreach (string f in files)
                {
                    sp.signintoPdf(f);
                }
                Console.WriteLine("Stamped the note into {0} files", files.Count);
            }
            return 0;
        }
    }
}
