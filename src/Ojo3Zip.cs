/*
 * Builds, reads and unpacks zip archives, and checks archive types by their leading bytes.
 * Compress turns the given files and folders into EntryItem records, sorts them by entry path and
 * hands them to Compress_Internal. Compress_Internal writes a temporary file and then moves it
 * onto the archive path. The one-argument Extract writes each entry under a folder named after the
 * archive and skips entries that resolve outside that folder. Status and errors travel in a
 * ProgressEventArgs passed through the static ProgressInvoker. The static fields _tmp and _force
 * are set by Compress and read by Compress_Internal, so every call shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using ojo3Utility;
using ojo3Utility.Common;
using ojo3Utility.Global;
using ojo3Utility.Common.IO;

using static ojo3Utility.Global.ProgressInvoker;
using ojo3Utility.Common.Win32;

namespace rentaNia {
    public class Ojo3Zip {

        #region Fields

        /// <summary>
        /// Added to the first source's directory and NameOnly to form the archive path.
        /// </summary>
        private static readonly string _archiveExtention = ".zip";

        /// <summary>
        /// Compress keeps only the file name of this value and places it in the current parent
        /// folder before each run, so a source in C:\a gives C:\a\tmp.
        /// </summary>
        private static string _tmp = "tmp";

        /// <summary>
        /// Copied from Compress's force argument and reset in its finally block; Compress_Internal
        /// reads it to decide whether to delete an existing archive before the move.
        /// </summary>
        private static bool _force;
        #endregion


        #region Properties

        /// <summary>
        /// Static progress channel used by every method here; status messages and caught exceptions
        /// are passed on through it.
        /// </summary>
        public static ProgressInvoker ProgressInvoker { get; private set; } = new ProgressInvoker("W:\\Dropbox\\Development\\CS\\ojo3Project\\rentaNia\\Ojo3Zip.cs");
        #endregion


        #region Constructors

        public Ojo3Zip() { }
        #endregion


        #region Private

        #region Fields

        #endregion


        #region Properties

        /// <summary>
        /// One item to be zipped, a file or a folder on disk, along with its archive-relative entry
        /// path.
        /// </summary>
        internal class EntryItem {

            #region Properties

            public string ParentDirectory { get; set; }

            public string OriginalPath { get; set; }

            public string EntryPath { get; set; }

            public FileType Type { get; set;}

            /// <summary>
            /// Holds the number of direct files for folders and 0 for files; Compress_Internal uses
            /// it to decide whether a folder needs its own entry.
            /// </summary>
            public int FileCount { get; set; }
            #endregion


            #region Constructors

            public EntryItem() { }

            public EntryItem(string parentDirectory, string originalPath, FileType type = FileType.File) {
                ParentDirectory = parentDirectory;
                OriginalPath = originalPath;
                Type = type;
                // Directory.GetFiles without a search option counts only top-level files, so a
                // folder that holds only subfolders counts 0 and still gets an explicit entry.
                FileCount = (Type == FileType.Folder) ? Directory.GetFiles(OriginalPath).Length : 0;
                // Runs last because GenerateEntryPath reads ParentDirectory, OriginalPath and
                // Type, which are set above.
                EntryPath = GenerateEntryPath(this);
            }
            #endregion
        }
        #endregion


        #region Methods

        private static string GenerateEntryPath(EntryItem ei) {
            // Removes the parent path and separator and passes the rest through Slash. For
            // example, parent C:\data and file C:\data\docs\a.txt leave docs\a.txt before that
            // call.
            string p = ei.OriginalPath.Replace(ei.ParentDirectory + Path.DirectorySeparatorChar, "").Slash();
            if (ei.Type == FileType.Folder) {
                // A trailing slash marks the entry as a directory inside the zip.
                p += "/";
            }
            return p;
        }

        /// <summary>
        /// Writes every entry into the temporary file first and moves it over the archive path only
        /// when every file was written, so a failed run leaves an existing archive untouched and
        /// puts the error in args. Returns how many list items were processed, folders included.
        /// </summary>
        private static int Compress_Internal(string archivePath, List<EntryItem> list, CompressionLevel compressionLevel, ProgressEventArgs args) {
            int count = 0;
            // The archive leaves the stream open, and the inner using disposes it first, which
            // writes the central directory before the file stream closes; both must close before
            // the temp file is measured and moved.
            using (FileStream fileStream = new FileStream(_tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (ZipArchive archive = new ZipArchive(fileStream, ZipArchiveMode.Create, true)) {
                foreach (var item in list) {

                    #region フォルダエントリの作成をスキップ

                    // A folder with direct files gets no entry of its own, because its files'
                    // paths already imply it; only folders with no direct files get a "name/"
                    // entry.
                    if (item.Type == FileType.Folder && item.FileCount > 0) {
                        count++;
                        continue;
                    }
                    #endregion

                    // For a folder this creates an empty directory entry, and nothing is written
                    // into it.
                    ZipArchiveEntry entry = archive.CreateEntry(item.EntryPath, compressionLevel);
                    if (item.Type == FileType.Folder) {
                        count++;
                        continue;
                    }

                    try {
                        count++;
                        // The count includes skipped folders, so the third item of ten shows as "3
                        // / 10)".
                        args.Message = $"{count} / {list.Count}) {entry.Name} を圧縮中.";
                        ProgressInvoker.OnProgressChanged(args);
                        // With extract false, EntryWrite copies the source file into the entry
                        // stream.
                        EntryWrite(false, item.OriginalPath, entry, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    catch (Exception ex) {
                        // The first failed file ends the loop and keeps the partial archive from
                        // being moved into place; the count covers the failed item too.
                        args.Exception = ex;
                        break;
                    }
                }
            }
            try {
                // Runs after both usings have closed, so the length is the final archive size.
                FileInfo fi = new FileInfo(_tmp);
                // An empty temporary file or a failed entry leaves the target path as it was.
                if (fi.Length > 0 && args.Exception == null) {
                    // Without force, Compress has already returned if the archive exists, so
                    // File.Move only meets an existing target here when force is set.
                    if (_force && File.Exists(archivePath)) {
                        File.Delete(archivePath);
                    }
                    File.Move(_tmp, archivePath);
                }
                else {
                    // Removes the temp file after a failed or empty run, so it does not stay
                    // beside the sources.
                    File.Delete(_tmp);
                }
            }
            catch (Exception ex) {
                // A failed move or delete is reported through args, and Compress treats that as
                // failure.
                args.Exception = ex;
            }
            return count;
        }

        public static string Extract(string source) {
            if (string.IsNullOrEmpty(source)) {
                // Null or empty input throws; other bad input is reported through progress and
                // gives null.
                throw new Exception($"{nameof(source)} が見つかりません.");
            }

            ProgressEventArgs pe = new ProgressEventArgs();
            // Checks the file's first two bytes against the zip local header signature.
            if (!IsZip(source)) {
                pe.Message = $"解凍出来ません. => {source}";
                ProgressInvoker.OnProgressChanged(pe);
                return null;
            }

            string extractPath = null;
            try {
                var pathInfo = new PathInfo(source);
                string parent = pathInfo.Directory;
                string baseName = pathInfo.NameOnly;
                // Example: parent C:\in and NameOnly book.tar give C:\in\book.tar, which the cut
                // below shortens to C:\in\book.
                extractPath = Path.Combine(parent, baseName);
                // Cuts at the first '.' of the archive's own name; dots in parent folders stay.
                int index = extractPath.IndexOf('.', parent.Length);
                if (index >= 0) {
                    extractPath = extractPath.Substring(0, index);
                }

                if (Directory.Exists(extractPath)) {
                    // The suffix is added only once; if C:\in\book_extract also exists, entries
                    // are written into it and replace files there.
                    extractPath += "_extract";
                }

                pe.Message = new List<string>() {
                    $"{nameof(source)}: {source}",
                    $"directoryPath: {parent}",
                    $"{nameof(extractPath)}: {extractPath}",
                    "",
                }.Combine("\n");
                ProgressInvoker.OnProgressChanged(pe);

                // The trailing separator stops a sibling such as C:\in\book2 from passing the
                // prefix test for root C:\in\book\.
                string extractRoot = Path.GetFullPath(extractPath);
                if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                    extractRoot += Path.DirectorySeparatorChar;
                }

                int i = 0;
                using (ZipArchive zipArchive = ZipFile.OpenRead(source)) {
                    foreach (ZipArchiveEntry zipArchiveEntry in zipArchive.Entries) {

                        string path = Path.Combine(extractPath, zipArchiveEntry.FullName.Backslash());
                        // Entries whose full path lands outside the root, such as ones with "..",
                        // are skipped but still counted in i.
                        if (!Path.GetFullPath(path).StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase)) {
                            i++;
                            continue;
                        }
                        string directory = new PathInfo(path).Directory;
                        // The parent is created for every entry, so file entries work even when
                        // the archive has no entry for their folder.
                        if (!Directory.Exists(directory)) {
                            Directory.CreateDirectory(directory);
                        }

                        // Zero-length directory entries are only logged, since the folder was
                        // created above.
                        if (PathInfo.IsDirectory(path) && zipArchiveEntry.Length == 0) {
                            Console.WriteLine($"\t{zipArchiveEntry.Length}, {zipArchiveEntry.FullName}");
                            i++;
                            continue;
                        }

                        if (File.Exists(path)) {
                            File.Delete(path);
                        }

                        // i starts at zero here, so the first entry shows as "0 / N)".
                        pe.Message = $"{i} / {zipArchive.Entries.Count}) {zipArchiveEntry.Name} を解凍中.";
                        ProgressInvoker.OnProgressChanged(pe);

                        EntryWrite(true, path, zipArchiveEntry, FileMode.Create, FileAccess.Write, FileShare.None);

                        if (File.Exists(path)) {
                            // Restores the entry's timestamp after the write, because writing the
                            // file sets a new one.
                            File.SetLastWriteTime(path, zipArchiveEntry.LastWriteTime.DateTime);
                        }

                        i++;
                    }
                }
                // Set only when the loop ends without an exception; the finally block reports pe
                // in every outcome, including the returns in the catch blocks.
                pe.Completed = true;
            }
            catch (InvalidDataException ex) {
                // A corrupt archive gives null, like any other error.
                pe.Exception = ex;
                return null;
            }
            catch (Exception ex) {
                pe.Exception = ex;
                Console.WriteLine(ex);
                return null;
            }
            finally {
                ProgressInvoker.OnProgressChanged(pe);
            }
            return extractPath;
        }
        #endregion


        #region Internal

        #region Fields
        #endregion


        #region Properties
        #endregion


        #region Methods
        #endregion


        #region Events

        #region EventHandler

        #endregion


        #region Handler
        #endregion

        #endregion
        #endregion
        #endregion


        #region Public

        #region Fields
        #endregion


        #region Properties
        #endregion


        #region Constructors
        #endregion


        #region Methods

        public static FileInfo Compress(string[] source, CompressionLevel compressionLevel = CompressionLevel.Optimal, bool force = false) {
            if (source.Length == 0) {
                throw new Exception($"{nameof(source)} が見つかりません.");
            }

            List<EntryItem> entryList = new List<EntryItem>();

            // The first source sets both the archive's name and its folder; later sources only add
            // entries.
            var pi = new PathInfo(source[0]);
            if (pi.FullName == null) {
                return null;
            }

            StopWatch.Start(nameof(Compress));

            var parent = pi.Directory;
            var baseName = pi.NameOnly;
            string archivePath = Path.Combine(parent, baseName + _archiveExtention);
            _tmp = Path.Combine(parent, Path.GetFileName(_tmp));
            Log.Touch(_tmp);

            ProgressEventArgs pe = new ProgressEventArgs();

            try {
                _force = force;

                // An existing archive without force is returned unchanged, and the temp file
                // touched above is removed.
                if (File.Exists(archivePath) && !force) {
                    File.Delete(_tmp);
                    return new FileInfo(archivePath);
                }

                pe.Message = $"{nameof(source)}: {pi.FullName}\n{nameof(archivePath)}: {archivePath}";
                ProgressInvoker.OnProgressChanged(pe);

                foreach (var src in source) {
                    pi = new PathInfo(src);
                    if (Directory.Exists(pi.FullName)) {
                        // Entries are relative to the source folder itself, so C:\in\photos\a.jpg
                        // becomes "a.jpg" with no "photos/" prefix.
                        entryList.AddRange(IO.GetAllFiles(pi.FullName).Select(f => new EntryItem(pi.FullName, f.FullName)));
                        entryList.AddRange(IO.GetAllDirectories(pi.FullName).Select(f => new EntryItem(pi.FullName, f.FullName, FileType.Folder)));
                    }
                    else {
                        // A single file is relative to its own directory, so its entry is just its
                        // file name.
                        entryList.Add(new EntryItem(pi.Directory, pi.FullName));
                    }
                }
                // Sorting by entry path keeps each folder's entry next to its contents in the
                // archive.
                entryList = entryList.OrderBy(e => e.EntryPath).ToList();
                // Adds up the uncompressed bytes of files only; this total is used for the size
                // line and the ratio.
                long totalLength = entryList.Where(e => e.Type == FileType.File).Select(e => new FileInfo(e.OriginalPath).Length).Sum();
                // The returned count is not used; success is judged by pe.Exception and whether
                // the archive exists.
                Compress_Internal(archivePath, entryList, compressionLevel, pe);

                if (pe.Exception != null || !File.Exists(archivePath)) {
                    return null;
                }

                FileInfo info = new FileInfo(archivePath);
                double archiveLength = info.Length;
                var ratio = "";
                if (totalLength > 0) {
                    // Example: 1000 bytes packed into 250 give 100 - 25 = 75.00%; with no file
                    // bytes the ratio is left out.
                    ratio = $" (圧縮率: {100 - (archiveLength / totalLength * 100):F2}%)";
                }

                pe.Message = new List<string>() {
                    $"保存場所: {archivePath}",
                    $"ファイルサイズ: {totalLength.Calculation()}{ratio}",
                    "----------------------------------------------------\n"
                }.Combine("\n");
                pe.Completed = true;

                return info;

            }
            catch (Exception ex) {
                pe.Exception = ex;
                Console.WriteLine(ex);
                return null;
            }
            finally {
                // Runs on every path, including the early return for an existing archive, and
                // always clears _force for the next call.
                pe.Message += $"処理時間: {StopWatch.Stop().Display}";
                ProgressInvoker.OnProgressChanged(pe);
                _force = false;
            }
        }

        public static string Extract(string source, string extract) {
            if (extract == null) {
                // With no target given, the archive is unpacked into a "_tmp" folder next to the
                // source.
                extract = Path.Combine(Path.GetDirectoryName(source), "_tmp");
            }

            if (!Directory.Exists(extract)) {
                Directory.CreateDirectory(extract);
            }

            // Encoding.Default decodes entry names that lack the UTF-8 flag.
            ZipFile.ExtractToDirectory(source, extract, Encoding.Default);

            return extract;
        }

        /// <summary>
        /// CRC-16 - Cyclic redundancy check
        /// </summary>
        public static bool CRC32(byte[] data) {
            // Computes a reflected 16-bit CRC, prints it, waits for a key press and always returns
            // true; empty data leaves 0xFFFF and prints "DEC:65535, HEX:ffff".
            int crc = 0xFFFF;       // initial value
            int polynomial = 0xA001;    // 0x8005 <- 反転

            foreach (byte b in data) {
                // Each byte is XORed into the low bits, then eight one-bit right shifts each XOR
                // in the polynomial when the dropped bit was 1.
                crc ^= b;
                for (int i = 0; i < 8; i++) {
                    if ((crc & 0x01) == 0x01) {
                        crc >>= 1;
                        crc ^= polynomial;
                    }
                    else {
                        crc >>= 1;
                    }
                }
            }
            Console.WriteLine("DEC:" + crc + ", HEX:" + Convert.ToString(crc, 16));

            Console.ReadKey();
            return true;
        }

        private static void EntryWrite(bool extract, string file, ZipArchiveEntry e, FileMode fileMode, FileAccess fileAccess, FileShare fileShare) {
            using (FileStream fileStream = new FileStream(file, fileMode, fileAccess, fileShare))
            using (Stream entryStream = e.Open()) {
                // The stream opened for writing always goes first: the file when extracting and
                // the entry when compressing.
                Log.WriteBin((extract) ? fileStream : entryStream, (extract) ? entryStream : fileStream);
            }
        }

        public static string Read(string source) {
            // Returns null for null input, a missing file, a non-zip file or an archive with no
            // entries.
            string result = null;
            if (source == null) {
                return result;
            }

            if (!File.Exists(source)) {
                Console.WriteLine($"{nameof(Read)} => {source} が見つかりません.");
                return result;
            }

            if (!IsZip(source)) {
                return result;
            }

            using (ZipArchive zipArchive = ZipFile.OpenRead(source)) {

                if (zipArchive.Entries.Count == 0) {
                    return result;
                }
                // Only the first entry is read, looked up again by its full name.
                ZipArchiveEntry zipArchiveEntry = zipArchive.GetEntry(zipArchive.Entries[0].FullName);
                // The entry is decoded as UTF-8.
                using (StreamReader streamReader = new StreamReader(zipArchiveEntry.Open(), new UTF8Encoding(false))) {
                    result = streamReader.ReadToEnd();
                }
            }

            return result;
        }

        public static void Write(string source, string buffer, string entryName = "object", CompressionLevel compressionLevel = CompressionLevel.Optimal) {
            if (source == null || buffer == null) {
                return;
            }

            try {
                if (File.Exists(source)) {
                    // An existing file is removed, so the result holds only the single new entry.
                    File.Delete(source);
                }
                using (ZipArchive zipArchive = ZipFile.Open(source, ZipArchiveMode.Create)) {

                    ZipArchiveEntry zipArchiveEntry = zipArchive.CreateEntry(entryName, compressionLevel);
                    StreamWriter streamWriter = new StreamWriter(zipArchiveEntry.Open(), new UTF8Encoding(false));
                    streamWriter.Write(buffer);
                    // The writer is disposed inside the using, so its text is flushed into the
                    // entry before the archive writes its directory.
                    streamWriter.Dispose();
                }
            }
            catch (Exception ex) {
                Console.WriteLine(ex);
                // The exception is logged and then rethrown to the caller.
                throw;
            }
        }

        public static bool IsZip(string source) {
            return IsArchive(GetBytes(source, 2), new byte[] { 0x50, 0x4b });
        }

        public static bool IsLzh(string source) {
            // Skip(3) keeps the bytes at offsets 3 and 4 of the first five, where an LZH header
            // stores its method ID.
            return IsArchive(GetBytes(source, 5).Skip(3).ToArray(), new byte[] { 0x6c, 0x68 });
        }

        public static bool IsRar(string source) {
            return IsArchive(GetBytes(source, 3), new byte[] { 0x52, 0x61, 0x72 });
        }

        public static bool IsArchive(byte[] value1, byte[] value2) {
            // Both length and content must match, so a shorter byte array never counts as a match.
            return value1.SequenceEqual(value2);
        }

        public static byte[] GetBytes(string path, int length) {
            return Log.GetBytes(path, length);
        }
        #endregion
        #endregion
    }
}
