using System.IO;

namespace ojo3Utility {
    public static class IO {

        #region Methods

        /// <summary>
        /// Every file below the folder, at any depth.
        /// </summary>
        public static FileInfo[] GetAllFiles(string path) {
            return new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories);
        }

        /// <summary>
        /// Every folder below the folder, at any depth.
        /// </summary>
        public static DirectoryInfo[] GetAllDirectories(string path) {
            return new DirectoryInfo(path).GetDirectories("*", SearchOption.AllDirectories);
        }
        #endregion
    }
}
