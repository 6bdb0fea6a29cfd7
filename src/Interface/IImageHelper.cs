namespace Prime.Interface
{
    /// <summary>
    /// Collects platform-specific code to download, share and set an image as wallpaper. 
    /// </summary>
    public interface IImageHelper
    {
        /// <summary>
        /// Downloads a bitmap using DownloadManager and saves it into external storage.
        /// </summary>
        /// <param name="src"></param>
        /// <param name="FolderName"></param>
        /// <param name="FileName"></param>
        /// <returns></returns>
        bool GetBitmapFromURL(string src, string FolderName, string FileName);

        /// <summary>
        /// Shares the image using the default Share system
        /// </summary>
        /// <param name="src"></param>
        /// <param name="FolderName"></param>
        /// <param name="FileName"></param>
        bool ShareImage(string src, string FolderName, string FileName);

        /// <summary>
        /// Sets the image as wallpaper or lock screen
        /// </summary>
        /// <param name="src"></param>
        /// <param name="FolderName"></param>
        /// <param name="FileName"></param>
        bool SetWallpaper(string src, string FolderName, string FileName);
    }
}
