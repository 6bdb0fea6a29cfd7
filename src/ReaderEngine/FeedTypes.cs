namespace Prime.ReaderEngine
{
    /// <summary>
    /// Kinds of followed feeds
    /// </summary>
    public enum FeedTypes
    {
        /// <summary>
        /// FT_User and FT_Hashtag implicitly take the values 1 and 2.
        /// </summary>
        FT_General = 0,
        FT_User,
        FT_Hashtag
    }
}
