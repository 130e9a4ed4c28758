using System.IO;

namespace ojo3Utility.Common.IO {
    public class PathInfo {

        #region Properties

        /// <summary>
        /// The full path, or null when neither a file nor a folder is there.
        /// </summary>
        public string FullName { get; }

        /// <summary>
        /// The parent folder of the full path, also for a path that does not exist yet.
        /// </summary>
        public string Directory { get; }

        /// <summary>
        /// The name without its extension.
        /// </summary>
        public string NameOnly { get; }
        #endregion


        #region Constructors

        public PathInfo(string path) {
            string fullName = Path.GetFullPath(path);
            bool isDirectory = IsDirectory(fullName);
            // An existing folder given with a trailing separator is named by its last part.
            if (isDirectory) {
                fullName = Path.TrimEndingDirectorySeparator(fullName);
            }
            FullName = (isDirectory || File.Exists(fullName)) ? fullName : null;
            Directory = Path.GetDirectoryName(fullName);
            NameOnly = Path.GetFileNameWithoutExtension(fullName);
        }
        #endregion


        #region Methods

        public static bool IsDirectory(string path) {
            return System.IO.Directory.Exists(path);
        }
        #endregion
    }
}
