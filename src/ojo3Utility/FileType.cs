namespace ojo3Utility.Common.IO {
    /// <summary>
    /// Tells a path that names a file from one that names a folder.
    /// </summary>
    public enum FileType {
        File,
        Folder
    }
}
