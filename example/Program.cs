using System;
using System.IO;

using rentaNia;

// Compresses the given files or folders, extracts the archive again and prints that folder.
Ojo3Zip.ProgressInvoker.ProgressChanged += (sender, e) => Console.WriteLine(e.Message);
FileInfo archive = Ojo3Zip.Compress(args);
if (archive != null) {
    Console.WriteLine(Ojo3Zip.Extract(archive.FullName));
}
