using System;
using System.IO;

namespace ojo3Utility.Common.IO {
    public static class Log {

        #region Methods

        /// <summary>
        /// Makes the file, empty, when it is missing, else sets its write time to now.
        /// </summary>
        public static void Touch(string path) {
            if (File.Exists(path)) {
                File.SetLastWriteTime(path, DateTime.Now);
            }
            else {
                File.Create(path).Dispose();
            }
        }

        /// <summary>
        /// Copies everything left in from into to.
        /// </summary>
        public static void WriteBin(Stream to, Stream from) {
            from.CopyTo(to);
        }

        /// <summary>
        /// The first length bytes of the file, fewer when the file is shorter.
        /// </summary>
        public static byte[] GetBytes(string path, int length) {
            byte[] buffer = new byte[length];
            using (FileStream fileStream = File.OpenRead(path)) {
                Array.Resize(ref buffer, fileStream.ReadAtLeast(buffer, length, false));
            }
            return buffer;
        }
        #endregion
    }
}
