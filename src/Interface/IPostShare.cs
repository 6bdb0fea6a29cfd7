namespace Prime.Interface
{
    /// <summary>
    /// Shares an image using platform-specific code
    /// </summary>
    internal interface IPostShare
    {
        /// <summary>
        /// Same signature as IImageHelper.ShareImage, but visible only inside this assembly.
        /// </summary>
        bool ShareImage(string src, string FolderName, string FileName);
    }
}
