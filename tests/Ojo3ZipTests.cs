using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using ojo3Utility.Global;
using Xunit;

namespace rentaNia {
    /// <summary>
    /// One class, so that the tests never share Ojo3Zip's static state at the same time.
    /// </summary>
    public class Ojo3ZipTests : IDisposable {

        #region Fields

        /// <summary>
        /// Each test gets its own instance and so its own temp folder, so archives written beside
        /// their sources never clash.
        /// </summary>
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rentaNia" + Guid.NewGuid().ToString("N"))).FullName;
        #endregion


        #region Helpers

        public void Dispose() {
            // xUnit calls Dispose after each test; the delete is recursive.
            Directory.Delete(_root, true);
        }

        private string MakeFile(string name, string text) {
            string path = Path.Combine(_root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A folder "dir" holding a.txt, sub/b.txt and the empty folder sub/empty.
        /// </summary>
        private string MakeFolder() {
            MakeFile("dir/a.txt", "a");
            MakeFile("dir/sub/b.txt", "b");
            // Parent.Parent of dir/sub/empty is dir itself.
            return Directory.CreateDirectory(Path.Combine(_root, "dir", "sub", "empty")).Parent.Parent.FullName;
        }

        private static void AssertSameFiles(string folder) {
            Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
            Assert.True(Directory.Exists(Path.Combine(folder, "sub", "empty")));
        }
        #endregion


        #region Jobs

        [Fact]
        public void Compress_PacksFolderBesideIt() {
            bool completed = false;
            // |= keeps true once any message has reported Completed.
            EventHandler<ProgressEventArgs> handler = (sender, e) => completed |= e.Completed;
            Ojo3Zip.ProgressInvoker.ProgressChanged += handler;
            FileInfo archive;
            try {
                archive = Ojo3Zip.Compress(new[] { MakeFolder() });
            }
            finally {
                // Removing the handler in finally keeps the static event free of it for later
                // tests.
                Ojo3Zip.ProgressInvoker.ProgressChanged -= handler;
            }

            Assert.Equal(Path.Combine(_root, "dir.zip"), archive.FullName);
            Assert.True(completed);
            using (ZipArchive zipArchive = ZipFile.OpenRead(archive.FullName)) {
                // Entry names use '/', and the empty folder is kept as an entry ending in '/'.
                Assert.Equal(new[] { "a.txt", "sub/b.txt", "sub/empty/" }, zipArchive.Entries.Select(e => e.FullName));
            }

            DateTime old = new DateTime(2000, 1, 1);
            // An old write time shows whether a later call rewrote the archive.
            File.SetLastWriteTime(archive.FullName, old);
            // A trailing separator still names dir.zip; without force, the existing archive is
            // left unwritten.
            Assert.Equal(old, Ojo3Zip.Compress(new[] { Path.Combine(_root, "dir") + Path.DirectorySeparatorChar }).LastWriteTime);
            Assert.Null(Ojo3Zip.Compress(new[] { Path.Combine(_root, "missing") }));
            // FileShare.None locks a.txt, so a forced compress fails, gives null and leaves the
            // old archive as it was.
            using (File.Open(Path.Combine(_root, "dir", "a.txt"), FileMode.Open, FileAccess.Read, FileShare.None)) {
                Assert.Null(Ojo3Zip.Compress(new[] { Path.Combine(_root, "dir") }, force: true));
            }
            Assert.Equal(old, File.GetLastWriteTime(archive.FullName));
        }

        [Fact]
        public void Extract_BringsFilesBackBesideArchive() {
            string archive = Ojo3Zip.Compress(new[] { MakeFolder() }).FullName;

            string extracted = Ojo3Zip.Extract(archive);

            // The output folder is the archive's name plus "_extract", beside it.
            Assert.Equal(Path.Combine(_root, "dir_extract"), extracted);
            AssertSameFiles(extracted);
            // Plain text, an empty file and a file starting with PK but holding no archive each
            // give null.
            Assert.Null(Ojo3Zip.Extract(MakeFile("text.zip", "not a zip")));
            Assert.Null(Ojo3Zip.Extract(MakeFile("empty.zip", "")));
            Assert.Null(Ojo3Zip.Extract(MakeFile("bad.zip", "PK, but no archive")));
        }

        [Fact]
        public void Extract_FillsGivenFolder() {
            string archive = Ojo3Zip.Compress(new[] { MakeFolder() }).FullName;

            AssertSameFiles(Ojo3Zip.Extract(archive, Path.Combine(_root, "out")));
        }

        [Fact]
        public void Write_ThenRead_GivesTextBack() {
            string source = Path.Combine(_root, "text.zip");
            Ojo3Zip.Write(source, "こんにちは, world");
            // Non-ASCII text must survive the round trip.
            Assert.Equal("こんにちは, world", Ojo3Zip.Read(source));

            // Read gives the text back also when the entry sits in a folder.
            Ojo3Zip.Write(source, "in a folder", "notes/a.txt");
            Assert.Equal("in a folder", Ojo3Zip.Read(source));
        }

        [Fact]
        public void IsZip_IsRar_IsLzh_TellFilesByFirstBytes() {
            string zip = Path.Combine(_root, "a.zip");
            Ojo3Zip.Write(zip, "x");
            string rar = MakeFile("b.rar", "Rar!");
            string text = MakeFile("c.txt", "lhasa");
            string lzh = Path.Combine(_root, "d.lzh");
            // The method tag "-lh5-" starts at the third byte.
            File.WriteAllBytes(lzh, new byte[] { 0x1a, 0x5e, (byte)'-', (byte)'l', (byte)'h', (byte)'5', (byte)'-' });

            Assert.True(Ojo3Zip.IsZip(zip));
            Assert.False(Ojo3Zip.IsZip(rar));
            Assert.False(Ojo3Zip.IsZip(MakeFile("empty", "")));
            Assert.True(Ojo3Zip.IsRar(rar));
            Assert.False(Ojo3Zip.IsRar(MakeFile("e.txt", "Rabbit")));
            Assert.True(Ojo3Zip.IsLzh(lzh));
            Assert.False(Ojo3Zip.IsLzh(text));
        }

        [Fact]
        public void CRC32_PrintsCrc16() {
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try {
                // Output is captured; a ReadKey after the print may throw, and that is caught.
                Ojo3Zip.CRC32(Encoding.ASCII.GetBytes("123456789"));
            }
            catch (InvalidOperationException) {
                // Console.ReadKey throws where there is no console.
            }
            finally {
                Console.SetOut(console);
            }
            // The check value of "123456789" is 19255, which is 0x4b37.
            Assert.Contains("DEC:19255, HEX:4b37", writer.ToString());
        }
        #endregion


        #region Faults

        [Fact]
        public void Compress_AfterFormerFolderIsGone() {
            MakeFile("one/x/a.txt", "a");
            Ojo3Zip.Compress(new[] { Path.Combine(_root, "one", "x") });
            Directory.Delete(Path.Combine(_root, "one"), true);
            MakeFile("two/y/b.txt", "b");

            // A later compress must not depend on the deleted folder; the archive lands beside y.
            Assert.Equal(Path.Combine(_root, "two", "y.zip"), Ojo3Zip.Compress(new[] { Path.Combine(_root, "two", "y") }).FullName);
        }

        [Fact]
        public void Extract_KeepsDotsOfParentFolders() {
            string source = Path.Combine(Directory.CreateDirectory(Path.Combine(_root, "v1.2")).FullName, "docs.zip");
            Ojo3Zip.Write(source, "x");

            // Only the archive's extension is dropped; the dot in "v1.2" stays in the path.
            Assert.Equal(Path.Combine(_root, "v1.2", "docs"), Ojo3Zip.Extract(source));
        }
        #endregion
    }
}
