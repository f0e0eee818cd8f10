using System;
using System.IO;

namespace ValriRen.Utilities {
    #region CLASS, Folder
    /// <summary>
    /// Helpers for folder paths.
    /// </summary>
    public static class Folder {
        /// <summary>
        /// True when the path names a folder that exists.
        /// </summary>
        /// <param name="path">A folder or file path</param>
        public static bool IsFolder(string path) {
            return Directory.Exists(path);
        }
    }
    #endregion
}
