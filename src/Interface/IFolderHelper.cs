using System;

namespace Prime.Interface
{
    /// <summary>
    /// Helps connect to platform-specific file systems while supporting 
    /// core PCL functionality.
    /// </summary>
    public interface IFolderHelper
    {
        /// <summary>
        /// Takes a file name and returns a full file path for a local text file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        String GetLocalDBFilePath(String filename);

        /// <summary>
        /// Returns the full path of the local pictures directory (after creating the dir if needed)
        /// </summary>
        string EnsureLocalDirectoryForPictures();
    }
}
